using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// The hub of a session's sites: works out what the VPN driver is to carry from the entitlement
/// tokens (none while suspended), and keeps the sites with the states the driver reports. A change
/// of the sites is handed out once through GetSitesOnChange.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly object _lock = new();
    private Dictionary<string, SiteStatus> _sites = [];
    private string _siteConfigJson = "";
    private bool _changed;
    private bool _suspended;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
    }

    /// <summary>
    /// A new site config for the VPN driver.
    /// </summary>
    public event Action<SiteConfig>? OnSiteConfigChanged;

    /// <summary>
    /// A change goes to the driver at once: suspended it carries no site, resumed it deploys anew.
    /// </summary>
    public bool Suspended
    {
        get => _suspended;
        set
        {
            _suspended = value;
            UpdateSiteConfig();
        }
    }

    public SiteConfig? SiteConfig { get; private set; }

    public void UpdateSiteConfig()
    {
        var tokens = Suspended ? [] : _tokenProvider.AuthorizationData?.Tokens ?? [];
        var authentication = _tokenProvider.AuthenticationData;
        var siteConfig = new SiteConfig(
            tokens.Select(token => SiteParser.CreateSite(token, SpaConfigWithMode.From(_certificateProvider.GetSpa(token)))).ToList(),
            _certificateProvider.VpnCertificate ?? "",
            _certificateProvider.CaCertificate ?? "",
            authentication?.DnsServers ?? [],
            authentication?.DnsSearchDomains ?? [],
            _tokenProvider.AuthorizationData?.ProxyAutoConfigUrl,
            _tokenProvider.AuthorizationData?.ProxyAutoConfigPersist ?? false);
        var json = Serializer.ToJson(siteConfig);
        lock (_lock)
        {
            if (json == _siteConfigJson)
            {
                return;
            }

            Log.Info($"Site config: {siteConfig}");
            SiteConfig = siteConfig;
            _siteConfigJson = json;
            _sites = siteConfig.Sites.Where(site => site.Name != null)
                .ToDictionary(site => site.Name!, site => _sites.GetValueOrDefault(site.Name!) ?? new SiteStatus { Name = site.Name });
            _changed = true;
        }

        OnSiteConfigChanged?.Invoke(siteConfig);
    }

    /// <summary>
    /// Takes the states the VPN driver reports for the sites it carries.
    /// </summary>
    public void UpdateSiteStatuses(Sites reported)
    {
        lock (_lock)
        {
            foreach (var (name, status) in reported.Statuses ?? [])
            {
                if (!_sites.ContainsKey(name))
                {
                    continue;
                }

                status.Name = name;
                _sites[name] = status;
                _changed = true;
            }
        }
    }

    public bool GetSitesOnChange(out Sites? desiredSites)
    {
        lock (_lock)
        {
            desiredSites = _changed ? new Sites(new Dictionary<string, SiteStatus>(_sites)) : null;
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
