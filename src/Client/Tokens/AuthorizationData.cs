/*
 * Holds what an authorization response yields once it is parsed: one entitlement token per site,
 * plus the proxy, ringfence, client and profile settings and the claims token that came with them.
 * Every property is set once, when the object is created.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What authorization gave: one entitlement token per site and the settings that came with them.
/// </summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; init; } = [];
    /// <summary>
    /// This is built again on every read, in the order of Tokens. The list is new each time, so
    /// adding items to it or removing them does not change Tokens, but the SiteEntitlements objects
    /// inside it are the tokens' own.
    /// </summary>
    public List<SiteEntitlements> SiteEntitlements => Tokens.Select(token => token.SiteEntitlements).ToList();
    public List<RingfenceRuleContract> RingfenceRules { get; init; } = [];
    public string? ProxyAutoConfigUrl { get; init; }
    public bool ProxyAutoConfigPersist { get; init; }
    public string? TrustedNetworkCheckDnsSuffix { get; init; }
    public ControllerDefinedClientSettings? ClientSettings { get; init; }
    public ProfileSettingsContract? ProfileSettings { get; init; }
    public string? HelpUrl { get; init; }
    public ClaimsToken? ClaimsToken { get; init; }
    public string? MessageOfTheDay { get; init; }
    public string? ClientUpdateUrl { get; init; }
    public bool ForceClientUpdate { get; init; }
}
