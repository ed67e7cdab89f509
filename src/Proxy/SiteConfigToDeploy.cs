using System.Text.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// Turns the session's site config into the proxy device's deployment, and the device's reports
/// into site statuses.
/// </summary>
public static class SiteConfigToDeploy
{
    /// <summary>
    /// Used when a gateway address names no port.
    /// </summary>
    private const int DefaultGatewayPort = 443;

    public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig)
    {
        // A site without gateways keeps null rather than an empty list. Connection brokers go as a
        // JSON string, so null brokers become the text "null".
        return new VpnDeployment
        {
            Sites = siteConfig.Sites.Select(site => new VpnSite
            {
                Name = site.Name,
                Ip4 = site.AllocatedIpv4,
                Ip6 = site.AllocatedIpv6,
                Routes = site.Routes,
                ExcludedRoutes = site.ExcludedRoutes,
                Gateways = site.Gateways?.Select(ToVpnGateway).ToList(),
                SpaConfigWithMode = site.SpaConfigWithMode,
                EntitlementBasedRouting = site.EntitlementBasedRouting,
                ConnectionBrokers = JsonSerializer.Serialize(site.ConnectionBrokers)
            }).ToList(),
            DnsServers = siteConfig.DnsServers,
            SearchDomains = siteConfig.SearchDomains,
            ProxyAutoConfigUrl = siteConfig.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = siteConfig.ProxyAutoConfigPersist
        };
    }

    /// <summary>
    /// A gateway's address is "host", "host:port" or "[ipv6]:port"; 443 without a port.
    /// </summary>
    private static VpnGateway ToVpnGateway(Client.Logic.Components.Gateway.Types.Gateway gateway)
    {
        var address = gateway.Address;
        var colon = address.LastIndexOf(':');
        var bracketed = address.StartsWith('[');
        // A port exists only when the last colon directly follows "]" in a bracketed address, or
        // is the only colon. So "gw:8443" gives gw and 8443, and "[a::b]:444" gives a::b and 444,
        // while "a::b" and "[a::b]" keep 443.
        var hasPort = colon > 0 && (bracketed ? address[colon - 1] == ']' : address.IndexOf(':') == colon);
        var host = hasPort ? address[..colon] : address;
        return new VpnGateway
        {
            Id = gateway.Id,
            Hostname = host.Trim('[', ']'),
            Port = hasPort ? int.Parse(address[(colon + 1)..]) : DefaultGatewayPort,
            Protocol = gateway.Protocol,
            Weight = gateway.Weight
        };
    }

    /// <summary>
    /// Gives one entry keyed by the site. The status is the enum member's name in lower case.
    /// </summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string? gatewayId, string? gatewayHost,
        string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode)
    {
        return new Dictionary<string, SiteStatus>
        {
            [site] = new SiteStatus
            {
                Name = site,
                Gateway = gatewayId,
                Host = gatewayHost,
                Ip = gatewayIp,
                NatMode = natMode,
                Status = status.ToString().ToLowerInvariant(),
                VpnErrorCode = vpnErrorCode
            }
        };
    }
}
