using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Sites by name, each with its state.
/// </summary>
public class Sites
{
    public Sites() : this(new Dictionary<string, SiteStatus>())
    {
    }

    public Sites(Dictionary<string, SiteStatus> statuses)
    {
        Statuses = statuses;
    }

    public Dictionary<string, SiteStatus>? Statuses { get; }
}

/// <summary>
/// A site as its entitlement token defines it.
/// </summary>
public record SiteDefinition(
    string? Name,
    string? AllocatedIpv4,
    string? AllocatedIpv6,
    List<Gateway.Types.Gateway>? Gateways,
    List<ConnectionBroker> ConnectionBrokers,
    bool EntitlementBasedRouting,
    List<string> Routes,
    List<string> ExcludedRoutes,
    SpaConfigWithMode SpaConfigWithMode);

/// <summary>
/// What the VPN driver is to carry: the sites, the client certificate (Base64 PKCS#12), the
/// controller's CA (Base64 PEM) and the DNS the sites bring.
/// </summary>
public record SiteConfig(
    List<SiteDefinition> Sites,
    string ClientCertificateP12,
    string CaCert,
    List<string> DnsServers,
    List<string> SearchDomains,
    string? ProxyAutoConfigUrl,
    bool ProxyAutoConfigPersist)
{
    public override string ToString() => $"Sites: [{string.Join(", ", Sites.Select(site => site.Name))}]";
}

/// <summary>
/// A site as the gateway knows it.
/// </summary>
public record SiteIdentifier(string? Name, string? Id);

public enum SiteState
{
    Disconnected,
    Connecting,
    Connected,
    Unreachable
}

/// <summary>
/// A site's state: the driver's report of its tunnel ("disconnected", "connected" or "up"), through
/// which gateway, and what the session knows of the site.
/// </summary>
public class SiteStatus
{
    public string? Name { get; set; }
    public string? Id { get; set; }
    public string? Description { get; set; }
    public int EntitlementCount { get; set; }
    public string? Gateway { get; set; }
    public string? Host { get; set; }
    public string? Ip { get; set; }
    public string? NatMode { get; set; }
    public string Status { get; set; } = "disconnected";
    public VpnErrorCode VpnErrorCode { get; set; }

    /// <summary>
    /// The gateway reports the site cannot be reached.
    /// </summary>
    public bool Unreachable { get; set; }

    public DateTimeOffset? DownSince { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public SiteState SiteState => Unreachable ? SiteState.Unreachable : Status switch
    {
        "up" => SiteState.Connected,
        "connected" => SiteState.Connecting,
        _ => SiteState.Disconnected
    };
}
