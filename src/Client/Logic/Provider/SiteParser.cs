/*
 * Builds a SiteDefinition from an entitlement token, copying the site name, routes, allocated
 * addresses, routing flag and SPA settings, and converting the gateway and broker entries.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

public static class SiteParser
{
    public static SiteDefinition CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
    {
        var name = entitlementToken.SiteInfo.Name;

        var routes = entitlementToken.SiteInfo.Routes;
        var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes;

        var ipV4 = entitlementToken.TokenInfo.AllocatedIpv4;
        var ipV6 = entitlementToken.TokenInfo.AllocatedIpv6;

        var gatewaysInfo = entitlementToken.SiteInfo.Gateways;

        // Gateways stays null when the token lists none; entries lacking a name or host are logged
        // and dropped, which is what makes the null-forgiving reads below hold.
        var gateways = gatewaysInfo?
            .Where(gatewayInfo =>
            {
                if (gatewayInfo.Name != null && gatewayInfo.Host != null) return true;

                Log.Warn($"Dropping gateway with missing name or host from site '{entitlementToken.SiteInfo.Name}'.");
                return false;
            })
            .Select(gatewayInfo => new Gateway(gatewayInfo.Name!, gatewayInfo.Host!,
                gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)).ToList();
        // Brokers are filtered the same way as gateways, and each kept entry carries only its name
        // and host.
        List<ConnectionBroker> connectionBrokerList = entitlementToken.SiteInfo.ConnectionBrokers
            .Where(brokerInfo =>
            {
                if (brokerInfo.Name != null && brokerInfo.Host != null) return true;

                Log.Warn(
                    $"Dropping connection broker with missing name or host from site '{entitlementToken.SiteInfo.Name}'.");
                return false;
            })
            .Select(broker => new ConnectionBroker(broker.Name!, broker.Host!)).ToList();

        // Gateways and brokers keep the order they have in the token.
        return new SiteDefinition(name, ipV4, ipV6, gateways, connectionBrokerList,
            entitlementToken.SiteInfo.EntitlementBasedRouting,
            routes, excludedRoutes, spaConfigWithMode);
    }
}
