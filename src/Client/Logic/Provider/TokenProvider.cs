using Shared.Base.Threading;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds one session's tokens and tells of their changes. New entitlement tokens are told on the
/// thread pool, so a handler that waits for the business loop cannot block it.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken? _claimsToken;
    private AuthenticationData? _authenticationData;
    private AuthorizationData? _authorizationData;
    private TokenValidity _claimsTokenValidity;

    public event Action<AuthenticationData?>? OnClaimsTokenUpdated;
    public event Action? OnClaimsTokenExpired;
    public event Func<AuthorizationData?, Task>? OnEntitlementTokensUpdated;

    public ClaimsToken? ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            if (value != null && _authenticationData != null)
            {
                _authenticationData = _authenticationData with { ClaimsToken = value };
            }

            OnClaimsTokenUpdated?.Invoke(_authenticationData);
        }
    }

    /// <summary>
    /// Comes with a new claims token, which becomes the valid one.
    /// </summary>
    public AuthenticationData? AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            _claimsTokenValidity = TokenValidity.Valid;
            ClaimsToken = value?.ClaimsToken;
        }
    }

    public AuthorizationData? AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            EntitlementTokensValidity = TokenValidity.Valid;
            var handlers = OnEntitlementTokensUpdated;
            if (handlers != null)
            {
                BackgroundTask.Run(() => AsyncEvent.InvokeAsync(handlers, value), "Handling new entitlement tokens");
            }
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            var expired = value == TokenValidity.Expired && _claimsTokenValidity != TokenValidity.Expired;
            _claimsTokenValidity = value;
            if (expired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; }

    public (string DebugName, string Id, string Hostname, string? FilePath)? SendLogs { get; set; }

    public bool RefreshClaimsToken(string? tokenId)
    {
        if (tokenId == null || _claimsToken?.Info.TokenId != tokenId)
        {
            return false;
        }

        ClaimsTokenValidity = TokenValidity.Expiring;
        return true;
    }

    /// <summary>
    /// An expiring token is renewed by the controller loop; one with no time left is dropped first.
    /// </summary>
    public bool UpdateTokenId(string? tokenId, int timeLeft)
    {
        var validity = timeLeft <= 0 ? TokenValidity.Expired : TokenValidity.Expiring;
        if (tokenId != null && _claimsToken?.Info.TokenId == tokenId)
        {
            ClaimsTokenValidity = validity;
            return true;
        }

        if (tokenId != null && _authorizationData?.Tokens.Any(token => token.TokenInfo.TokenId == tokenId) == true)
        {
            EntitlementTokensValidity = validity;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tells of the entitlement tokens again, so the sites follow the new gateways.
    /// </summary>
    public void GatewaysUpdated()
    {
        AuthorizationData = _authorizationData;
    }

    public EntitlementToken? GetEntitlementToken(string? siteName) =>
        _authorizationData?.Tokens.FirstOrDefault(token => token.SiteInfo.Name == siteName);

    /// <summary>
    /// Forgets every token.
    /// </summary>
    public void CleanUp()
    {
        _authorizationData = null;
        _authenticationData = null;
        ClaimsToken = null;
        _claimsTokenValidity = TokenValidity.Expired;
        EntitlementTokensValidity = TokenValidity.Expired;
    }
}
