using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn;

/// <summary>
/// What the proxy device deploys: the sites and the DNS they bring.
/// </summary>
public record VpnDeployment
{
    public List<VpnSite>? Sites { get; set; }
    public List<string>? DnsServers { get; set; }
    public List<string>? SearchDomains { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigUrlPersist { get; set; }

    /// <summary>
    /// Equal when the same deployment would result.
    /// </summary>
    public virtual bool Equals(VpnDeployment? other) =>
        other != null && JsonSerializer.Serialize(this) == JsonSerializer.Serialize(other);

    public override int GetHashCode() => JsonSerializer.Serialize(this).GetHashCode();
}

/// <summary>
/// A site of a deployment, with its gateways.
/// </summary>
public class VpnSite
{
    public string? Name { get; set; }
    public string? Ip4 { get; set; }
    public string? Ip6 { get; set; }
    public List<string>? Routes { get; set; }
    public List<VpnGateway>? Gateways { get; set; }
    public List<string>? ExcludedRoutes { get; set; }
    public SpaConfigWithMode? SpaConfigWithMode { get; set; }
    public bool EntitlementBasedRouting { get; set; }

    /// <summary>
    /// JSON of the connection brokers: [{"id": ..., "address": ...}].
    /// </summary>
    public string? ConnectionBrokers { get; set; }
}

/// <summary>
/// A gateway of a site and what the tunnel learned of it: when it failed and how healthy its apps are.
/// </summary>
public class VpnGateway
{
    public string? Id { get; set; }
    public string? Hostname { get; set; }
    public int Port { get; set; }
    public string? Protocol { get; set; }
    public int Weight { get; set; }

    [JsonIgnore] public uint AppsTotal { get; set; }
    [JsonIgnore] public uint AppsUnhealthy { get; set; }
    [JsonIgnore] public DateTime AppsHealthTime { get; set; }
    [JsonIgnore] public DateTime DeadAt { get; set; }
}

public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}
