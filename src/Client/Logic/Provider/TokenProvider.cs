using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds one session's tokens.
/// </summary>
public class TokenProvider : ITokenProvider
{
    public ClaimsToken? ClaimsToken { get; set; }

    public AuthenticationData? AuthenticationData { get; set; }

    public AuthorizationData? AuthorizationData { get; set; }

    public TokenValidity ClaimsTokenValidity { get; set; }

    public TokenValidity EntitlementTokensValidity { get; set; }
}
