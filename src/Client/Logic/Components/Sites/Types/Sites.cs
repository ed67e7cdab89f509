using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The sites the session should reach.
/// </summary>
public class Sites : List<SiteDefinition>
{
    public Sites()
    {
    }

    public Sites(IEnumerable<SiteDefinition> sites) : base(sites)
    {
    }
}

/// <summary>
/// A site as its entitlement token defines it.
/// </summary>
public record SiteDefinition(
    string? Name,
    string? Ip4,
    string? Ip6,
    List<Gateway.Types.Gateway>? Gateways,
    List<ConnectionBroker> ConnectionBrokers,
    bool EntitlementBasedRouting,
    List<string> Routes,
    List<string> ExcludedRoutes,
    SpaConfigWithMode SpaConfigWithMode);

public enum SiteState
{
    Disconnected,
    Connecting,
    Connected,
    Unreachable
}

/// <summary>
/// A site as the session shows it.
/// </summary>
public class SiteStatus
{
    public string? Name { get; init; }
    public string? Id { get; set; }
    public string? Description { get; set; }
    public int EntitlementCount { get; set; }
    public SiteState State { get; set; }
    public string? Gateway { get; set; }
    public DateTimeOffset? DownSince { get; set; }
}
