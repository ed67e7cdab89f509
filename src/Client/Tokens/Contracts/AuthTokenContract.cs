namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// Sent as Base64 JSON in the Authorization header, with the default names.
/// </summary>
public class AuthTokenContract
{
    public string ClaimsToken { get; set; } = "";

    public string? UntrustedClaimsToken { get; set; }
}
