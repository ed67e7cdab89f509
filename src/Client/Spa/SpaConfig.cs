namespace Shared.Client.Spa;

/// <summary>
/// Single packet authorization: the key's name and the key itself.
/// </summary>
public class SpaConfig
{
    public string? Name { get; set; }

    public string? Key { get; set; }
}
