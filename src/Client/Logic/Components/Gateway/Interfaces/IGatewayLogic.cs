/*
 * Per-site gateway sessions, driven by Process with the current time; the factory makes them per
 * site and gateway name.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// One site's gateway session on the control channel.
/// </summary>
public interface IGatewayLogic : IDisposable
{
    bool IsConnected { get; }
    bool NeedsUpdate { get; }
    string GatewayName { get; }
    void Process(Time currentTime);
    void ForceReconnect();
    void NotifySitesUnreachableUpdated(IEnumerable<SiteIdentifier> unreachableSites);
}

public interface IGatewayLogicFactory
{
    /// <summary>
    /// Nullable: callers must handle a gateway for which no session is made.
    /// </summary>
    IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);
    int GetNumberOfGateways(string siteId);
}
