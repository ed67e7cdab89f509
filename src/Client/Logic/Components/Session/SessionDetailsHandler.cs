using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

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
    /// Sites reached through a fallback gateway, and sites that cannot be reached.
    /// </summary>
    public event Action<List<string>, List<string>>? OnSitesUnreachableUpdated;

    public SessionDetails SessionDetails { get; } = new();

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

    public void UpdateSites(List<SiteStatus> sites)
    {
        SessionDetails.Sites = sites;
        OnWebStatusUpdated?.Invoke();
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
        OnWebStatusUpdated?.Invoke();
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
