using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Works out the sites the session should reach from its entitlement tokens: none while suspended.
/// A change is handed out once through GetSitesOnChange.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly object _lock = new();
    private Sites _desiredSites = new();
    private string _desiredSitesJson = "";
    private bool _changed;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
    }

    public bool Suspended { get; set; }

    public void UpdateSiteConfig()
    {
        var sites = Suspended
            ? new Sites()
            : new Sites((_tokenProvider.AuthorizationData?.Tokens ?? [])
                .Select(token => SiteParser.CreateSite(token, SpaConfigWithMode.From(_certificateProvider.GetSpa(token)))));
        var json = Serializer.ToJson(sites);
        lock (_lock)
        {
            if (json == _desiredSitesJson)
            {
                return;
            }

            Log.Info($"Desired sites: [{string.Join(", ", sites.Select(site => site.Name))}]");
            _desiredSites = sites;
            _desiredSitesJson = json;
            _changed = true;
        }
    }

    public bool GetSitesOnChange(out Sites? desiredSites)
    {
        lock (_lock)
        {
            desiredSites = _changed ? _desiredSites : null;
            var changed = _changed;
            _changed = false;
            return changed;
        }
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData? authorizationData)
    {
        UpdateSiteConfig();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
    }
}
