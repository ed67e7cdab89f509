/*
 * Adapts a VpnDriverCommunication link to both driver interfaces. The constructor forwards the
 * link's events to this class's own events, and the commands pass straight through to the link.
 * The last deployed SiteConfig is kept so the same config is not sent twice. Any status change
 * from the link drops that config, so the next synchronize deploys again. OutOfSync is true from a
 * connect until a deployment succeeds or the sites are undeployed.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The sites' tunnels through the separate TUN driver process, over its JSON-RPC link.
/// </summary>
public class TunVpnDriver : IVpnDriver, IVpnDriverControlChannelCommunication
{
    private readonly VpnDriverCommunication _communication;
    private SiteConfig? _siteConfig;

    public event ErrorDelegate? OnError;
    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
    /// <summary>
    /// This event is not part of either interface, so VpnDriverLogic reaches it by checking whether
    /// the driver is a TunVpnDriver.
    /// </summary>
    public event VpnDriverCommunication.PauseOrResumeDelegate? OnPauseOrResumeReceived;

    public TunVpnDriver(VpnDriverCommunication communication)
    {
        _communication = communication;
        communication.OnError += (code, message) => OnError?.Invoke(code, message);
        communication.OnSiteStatusChanged += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        communication.OnSendToMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        communication.OnSendToErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
        communication.OnNetworkIdleStatusReceived += secondsIdle => OnNetworkIdleStatus?.Invoke(secondsIdle);
        communication.OnPauseOrResumeReceived += pause => OnPauseOrResumeReceived?.Invoke(pause);
        communication.OnStatusChanged += status =>
        {
            // Connected follows the status. OutOfSync becomes true on Connected and false on
            // Disconnected, so a freshly connected driver counts as out of sync until a deploy
            // clears it.
            Connected = status == VpnDriverCommunicationStatus.Connected;
            // A driver that reconnects has lost what was deployed.
            _siteConfig = null;
            OutOfSync = Connected;
            // Raised after both flags are updated, so handlers read the new state.
            OnConnectionChanged?.Invoke(Connected);
        };
    }

    public bool OutOfSync { get; private set; }

    public bool Connected { get; private set; }

    public string DriverName => "TUN Driver";

    public Task ConnectAsync() => _communication.ConnectAsync();

    public Task CloseAsync() => _communication.CloseAsync();

    public async Task UnDeployAsync()
    {
        // Clearing the stored config first means a later synchronize with the previous config is
        // deployed again rather than skipped.
        _siteConfig = null;
        OutOfSync = false;
        await _communication.UnDeployAsync().ConfigureAwait(false);
    }

    public async Task SynchronizeSiteConfigAsync(SiteConfig siteConfig)
    {
        // The comparison uses ==. While disconnected nothing is stored, so the same config can be
        // deployed once the link is back.
        if (!Connected || _siteConfig == siteConfig)
        {
            return;
        }

        // The config is stored before the deploy is awaited, so a second call with the same config
        // during that deploy returns early.
        _siteConfig = siteConfig;
        Log.Debug($"Site Config received to deploy '{siteConfig}'");
        await _communication.DeployAsync(siteConfig).ConfigureAwait(false);
        // Reached only when DeployAsync completes without throwing.
        OutOfSync = false;
    }

    public Task SetLogLevelAsync(LogLevel logLevel) => _communication.SetLogLevelAsync(logLevel);

    public Task LogExtraInfoAsync() => _communication.LogExtraInfoAsync();

    public async Task GatewayDisconnectedAsync(List<DisconnectedGateway> disconnectedSites)
    {
        // Gateways are disconnected one at a time, each awaited. An exception stops the loop and
        // leaves the rest untouched.
        foreach (var disconnectedGateway in disconnectedSites)
        {
            await _communication.DisconnectAsync(disconnectedGateway).ConfigureAwait(false);
        }
    }

    public Task SendControlChannelMessageAsync(VpnDriverControlChannelMessageContract contract) => _communication.SendToMessageAsync(contract);
}
