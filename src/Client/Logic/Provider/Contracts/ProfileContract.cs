namespace Shared.Client.Logic.Provider.Contracts;

/// <summary>
/// A profile as a collective sends it.
/// </summary>
public class ProfileContract
{
    public string? Name { get; set; }

    public string? ControllerUrl { get; set; }

    public string? IdentityProviderName { get; set; }

    public string? CaFingerprint { get; set; }

    public string? Grouping { get; set; }
}
