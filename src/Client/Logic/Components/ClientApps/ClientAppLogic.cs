using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The apps the entitlements grant, as shortcuts. The apps themselves come with the gateways.
/// </summary>
public class ClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic) : IDisposable
{
    private List<SiteEntitlements> _siteEntitlements = [];

    public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
    {
        _siteEntitlements = siteEntitlements;
    }

    public Task ProcessAsync() => Task.CompletedTask;

    public void Dispose()
    {
        _siteEntitlements = [];
    }
}
