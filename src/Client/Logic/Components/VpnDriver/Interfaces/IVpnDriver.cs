/*
 * Declares the contract the session logic uses to drive a VPN driver, plus the delegates its
 * events use. IVpnDriver carries the tunnels: connect, deploy or undeploy a site config, drop
 * disconnected gateways, set the log level and close. IVpnDriverControlChannelCommunication
 * carries per-site control channel messages. One class can implement both interfaces, and both
 * declare OnConnectionChanged with the same delegate.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ErrorDelegate(VpnErrorCode errorCode, string? message);
public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string? ip4, string? ip6);
public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);
public delegate void ControlChannelErrorReceivedDelegate(string siteId);
public delegate void ConnectionChangedDelegate(bool connected);
public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
/// <summary>
/// TunVpnDriver maps this status onto its Connected flag when its link reports a change.
/// </summary>
public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

public enum VpnDriverCommunicationStatus
{
    Connected,
    Disconnected
}

/// <summary>
/// Carries the sites' tunnels.
/// </summary>
public interface IVpnDriver
{
    event ErrorDelegate OnError;
    event SiteStatusChangedDelegate OnSiteStatusChanged;
    event ConnectionChangedDelegate OnConnectionChanged;
    event NetworkIdleStatusDelegate OnNetworkIdleStatus;
    /// <summary>
    /// TunVpnDriver sets this when its link connects and clears it after a deployment or an
    /// undeploy.
    /// </summary>
    bool OutOfSync { get; }
    bool Connected { get; }
    string DriverName { get; }
    Task ConnectAsync();
    Task CloseAsync();
    Task UnDeployAsync();
    /// <summary>
    /// Calls while disconnected, or with the config already deployed, return without deploying in
    /// TunVpnDriver.
    /// </summary>
    Task SynchronizeSiteConfigAsync(SiteConfig siteConfig);
    Task SetLogLevelAsync(LogLevel logLevel);
    Task GatewayDisconnectedAsync(List<DisconnectedGateway> disconnectedSites);
}

/// <summary>
/// The control channel messages of every site, through the driver.
/// </summary>
public interface IVpnDriverControlChannelCommunication
{
    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
    event ConnectionChangedDelegate OnConnectionChanged;
    Task SendControlChannelMessageAsync(VpnDriverControlChannelMessageContract contract);
}
