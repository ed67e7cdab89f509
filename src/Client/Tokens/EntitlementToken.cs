using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller's signed grant for one site.
/// </summary>
public class EntitlementToken
{
    public string Token { get; init; } = "";
    public SiteInfo SiteInfo { get; init; } = new();
    public EntitlementTokenInfo TokenInfo { get; init; }
    public SiteEntitlements SiteEntitlements { get; init; } = new();
}

public readonly record struct EntitlementTokenInfo(string? TokenId, DateTime? ExpirationTime, string? AllocatedIpv4, string? AllocatedIpv6);

public class SiteInfo
{
    public string? Name { get; set; }
    public string? Id { get; set; }
    public string? Description { get; set; }
    public List<string> Routes { get; set; } = [];
    public List<string> ExcludedRoutes { get; set; } = [];
    public List<GatewayInfo>? Gateways { get; set; }
    public List<ConnectionBrokerInfo> ConnectionBrokers { get; set; } = [];
    public bool EntitlementBasedRouting { get; set; }
    public string? SpaKey { get; set; }
    public string? SpaKeyName { get; set; }
    public int? ApiVersion { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public OtelCollector OtelCollector { get; } = new();
}

/// <summary>
/// The collector a site's gateway relays traces to, as the gateway last told it.
/// </summary>
public class OtelCollector
{
    public Shared.Client.Logic.Components.ControlChannel.Types.OtelCollectorEndpoint? Endpoint { get; private set; }

    /// <summary>
    /// Takes the endpoint; false when it is the one already known.
    /// </summary>
    public bool IsUpdated(Shared.Client.Logic.Components.ControlChannel.Types.OtelCollectorEndpoint endpoint)
    {
        if (Endpoint?.ToString() == endpoint.ToString())
        {
            return false;
        }

        Endpoint = endpoint;
        return true;
    }
}

public enum VpnProtocol
{
    Tcp,
    Dtls,
    Quic
}

public class GatewayInfo
{
    public string? Name { get; set; }
    public string? Host { get; set; }
    public VpnProtocol VpnProtocol { get; set; }
    public int Weight { get; set; }
}

public class ConnectionBrokerInfo
{
    public string? Name { get; set; }
    public string? Host { get; set; }
}

/// <summary>
/// The entitlements a site's token grants, each with the policies that grant it.
/// </summary>
public class SiteEntitlements
{
    public string? SiteName { get; set; }
    public int TotalCount { get; set; }
    public List<Entitlement> Entitlements { get; set; } = [];
    public List<Entitlement> BrokeredEntitlements { get; set; } = [];

    /// <summary>
    /// The site's apps, in the form of the gateway's app update.
    /// </summary>
    public Dictionary<string, AppContract> Apps { get; set; } = [];

    public string ToEntitlementLogString() =>
        $"Site '{SiteName}': {TotalCount} entitlement(s): {string.Join(", ", Entitlements.Concat(BrokeredEntitlements).Select(e => e.Name))}";
}

public class Entitlement
{
    public string? Name { get; set; }
    public List<string> PolicyNames { get; set; } = [];
}
