using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Keeps the session's sites in step with the desired ones and knows each one's state. New
/// entitlements arrive off the business loop, so the list is locked.
/// </summary>
public class SitesLogic(ITokenProvider tokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider,
    IGatewayLogicFactory gatewayLogicFactory, ClientAppSource clientAppSource)
    : IAsyncDisposable
{
    private readonly List<SiteStatus> _sites = [];
    private readonly Dictionary<string, DateTimeOffset> _downSince = [];
    private List<string> _unreachableSites = [];

    /// <summary>
    /// Due while no site can be reached: the session is asked about failover then, and again each
    /// half minute.
    /// </summary>
    private readonly RetryTimer _allSitesUnavailableTimer = new(30, RetryTimer.TimerState.Paused);

    /// <summary>
    /// The control channel of each site whose tunnel is up, by site name.
    /// </summary>
    private readonly Dictionary<string, IGatewayLogic> _gatewayLogics = [];

    /// <summary>
    /// Asks whether the session fails over when no site can be reached.
    /// </summary>
    public event Func<Task<bool>>? OnAllSitesUnavailableAsync;

    public LogicStatus Status
    {
        get
        {
            lock (_sites)
            {
                return _sites.Any(site => site.SiteState == SiteState.Connecting) ? LogicStatus.Working : LogicStatus.Idle;
            }
        }
    }

    /// <summary>
    /// A changed set replaces the sites. A site whose tunnel is up gets its gateway's control
    /// channel; the channels of the others end. Each pass runs the channels.
    /// </summary>
    public async Task SynchronizeSitesAsync(Types.Sites? desiredSites, bool changed, Time currentTime)
    {
        if (changed && desiredSites != null)
        {
            ReplaceSites(desiredSites);
        }

        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.Process(currentTime);
        }

        if (_allSitesUnavailableTimer.IsDue(currentTime))
        {
            _allSitesUnavailableTimer.Start(currentTime);
            await AsyncEvent.InvokeAsync(OnAllSitesUnavailableAsync).ConfigureAwait(false);
        }
    }

    private void ReplaceSites(Types.Sites desiredSites)
    {
        lock (_sites)
        {
            _sites.Clear();
            foreach (var (name, status) in desiredSites.Statuses ?? [])
            {
                status.Name = name;
                status.Id ??= tokenProvider.GetEntitlementToken(name)?.SiteInfo.Id;
                _sites.Add(status);
            }
        }

        foreach (var (name, gatewayLogic) in _gatewayLogics.ToList())
        {
            var site = _sites.Find(s => s.Name == name);
            if (site?.SiteState != SiteState.Connected || site.Gateway != gatewayLogic.GatewayName)
            {
                gatewayLogic.Dispose();
                _gatewayLogics.Remove(name);
            }
        }

        var unreachable = MarkUnreachable(GetSites());
        foreach (var site in _sites.Where(s => s.SiteState == SiteState.Connected && s.Gateway != null && !_gatewayLogics.ContainsKey(s.Name!)))
        {
            var gatewayLogic = gatewayLogicFactory.CreateGatewayLogic(site.Name!, site.Gateway!, $"{site.Name}/{site.Gateway}", clientAppSource);
            if (gatewayLogic != null)
            {
                _gatewayLogics[site.Name!] = gatewayLogic;
                if (unreachable.Count > 0)
                {
                    gatewayLogic.NotifySitesUnreachableUpdated(unreachable);
                }
            }
        }
    }

    public List<SiteStatus> GetSites()
    {
        lock (_sites)
        {
            return _sites.ToList();
        }
    }

    public SessionLogic.ConnectedSitesStatus? GetConnectedSites()
    {
        var sites = GetSites();
        if (sites.Count == 0)
        {
            return null;
        }

        var connected = sites.Count(site => site.SiteState == SiteState.Connected);
        return connected == 0 ? SessionLogic.ConnectedSitesStatus.None
            : connected == sites.Count ? SessionLogic.ConnectedSitesStatus.All
            : SessionLogic.ConnectedSitesStatus.Partially;
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _downSince.Clear();
        MarkUnreachable(GetSites());
    }

    /// <summary>
    /// Marks the sites that cannot be reached, here and for the gateways of the others; with none
    /// left to reach, the session is asked about failover.
    /// </summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _unreachableSites = unreachableSites;
        var sites = GetSites();
        var unreachable = MarkUnreachable(sites);
        _allSitesUnavailableTimer.State = sites.Count > 0 && unreachable.Count == sites.Count
            ? RetryTimer.TimerState.Due
            : RetryTimer.TimerState.Paused;
        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.NotifySitesUnreachableUpdated(unreachable);
        }
    }

    /// <summary>
    /// The driver reports each site anew, so the marks are set again on what it reported.
    /// </summary>
    private List<SiteIdentifier> MarkUnreachable(List<SiteStatus> sites)
    {
        foreach (var site in sites)
        {
            var name = site.Name ?? "";
            site.Unreachable = _unreachableSites.Contains(name);
            if (site.Unreachable)
            {
                _downSince.TryAdd(name, DateTimeOffset.UtcNow);
            }
            else
            {
                _downSince.Remove(name);
            }

            site.DownSince = site.Unreachable ? _downSince[name] : null;
        }

        return sites.Where(site => site.Unreachable).Select(site => new SiteIdentifier(site.Name, site.Id)).ToList();
    }

    /// <summary>
    /// A site's id may change on the controller; the tokens carry the current one.
    /// </summary>
    public void UpdateSiteUuids(List<EntitlementToken> tokens)
    {
        foreach (var site in GetSites())
        {
            site.Id = tokens.FirstOrDefault(token => token.SiteInfo.Name == site.Name)?.SiteInfo.Id ?? site.Id;
        }
    }

    public ValueTask DisposeAsync()
    {
        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.Dispose();
        }

        _gatewayLogics.Clear();
        lock (_sites)
        {
            _sites.Clear();
        }

        return ValueTask.CompletedTask;
    }
}
