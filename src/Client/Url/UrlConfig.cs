using Shared.Client.Spa;

namespace Shared.Client.Url;

/// <summary>
/// What a profile link carries besides the controller's address.
/// </summary>
public class UrlConfig
{
    public string? IdentityProviderName { get; init; }

    public string? CaFingerprint { get; init; }

    public string? NextCaFingerprint { get; init; }

    public string? ProfileName { get; init; }

    public SpaConfig? Spa { get; init; }
}
