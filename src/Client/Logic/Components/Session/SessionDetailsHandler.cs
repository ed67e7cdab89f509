using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session as the UI shows it: who is signed in, until when, the sites and what the
/// entitlements grant.
/// </summary>
public class SessionDetailsHandler
{
    public event Action? OnWebStatusUpdated;
    public event Action? OnSessionDetailsUpdated;

    /// <summary>
    /// The sites still reached, which the others fall back on, and the sites that cannot be reached.
    /// </summary>
    public event Action<List<string>, List<string>>? OnSitesUnreachableUpdated;

    public SessionDetails SessionDetails { get; } = new();

    private List<string> _unreachableSites = [];
    private string? _webStatusJson;

    public void OnNewClaimsToken(AuthenticationData? authenticationData)
    {
        SessionDetails.Username = authenticationData?.ClaimsToken?.Info.Username;
        SessionDetails.SignedInUntil = authenticationData?.ClaimsToken?.Info.ExpirationTime;
        Updated();
    }

    public void OnClaimsTokenExpired()
    {
        SessionDetails.SignedInUntil = null;
        Updated();
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData? authorizationData)
    {
        SessionDetails.Entitlements = authorizationData?.SiteEntitlements ?? [];
        Updated();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A site that the driver reports down with an error cannot be reached through its gateways;
    /// a change of those sites is told once.
    /// </summary>
    public void UpdateSites(List<SiteStatus> sites)
    {
        SessionDetails.Sites = sites;
        WebStatusUpdated();
        var unreachable = sites.Where(site => site.Status == "down" && site.VpnErrorCode != VpnErrorCode.None).Select(site => site.Name!)
            .ToList();
        if (!unreachable.SequenceEqual(_unreachableSites))
        {
            _unreachableSites = unreachable;
            OnSitesUnreachableUpdated?.Invoke(sites.Where(site => site.SiteState == SiteState.Connected).Select(site => site.Name!).ToList(),
                unreachable);
        }
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        Updated();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        Updated();
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        Updated();
    }

    public object GetEntitlementsContracts() => SessionDetails.Entitlements;

    public void CleanUp()
    {
        SessionDetails.Username = null;
        SessionDetails.SignedInUntil = null;
        SessionDetails.Sites = [];
        SessionDetails.Entitlements = [];
        Updated();
    }

    private void Updated()
    {
        OnSessionDetailsUpdated?.Invoke();
        WebStatusUpdated();
    }

    /// <summary>
    /// The sites come at every pass of the business loop: only a change of what the UI is shown is
    /// told.
    /// </summary>
    private void WebStatusUpdated()
    {
        var json = SessionDetails.ToJson();
        if (json != _webStatusJson)
        {
            _webStatusJson = json;
            OnWebStatusUpdated?.Invoke();
        }
    }
}

public class SessionDetails
{
    public string? Username { get; set; }
    public DateTime? SignedInUntil { get; set; }
    public bool Suspended { get; set; }
    public bool SuspendedByPolicy { get; set; }
    public bool PortalBannerShown { get; set; }
    public List<SiteStatus> Sites { get; set; } = [];
    public List<SiteEntitlements> Entitlements { get; set; } = [];
}
