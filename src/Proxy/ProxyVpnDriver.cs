/*
 * Wraps a ProxyVpnDevice behind the VPN driver interfaces. CreateAsync builds the device first so
 * the private constructor can subscribe to its events and re-raise them to the driver's own
 * listeners. ConnectAsync must come before SynchronizeSiteConfigAsync, which deploys only while
 * connected: it serializes the site config to JSON and hands it, with the certificates, to the
 * device. CloseAsync and DisposeAsync both end in UnDeployAsync, which logs the device out and
 * forgets the deployed config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

public class ProxyVpnDriver : IVpnDriver, IAsyncDisposable, IVpnDriverControlChannelCommunication
{
    public event ErrorDelegate OnError;
    public event SiteStatusChangedDelegate OnSiteStatusChanged;
    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
    public event ConnectionChangedDelegate OnConnectionChanged;
    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    /// <summary>
    /// True from ConnectAsync until a deployment succeeds, and reset to false by UnDeployAsync.
    /// </summary>
    public bool OutOfSync { get; private set; }

    private bool _connected;
    public bool Connected
    {
        get => _connected;
        // Every assignment raises OnConnectionChanged, even when the value is unchanged, so
        // undeploying an already disconnected driver still notifies false.
        private set
        {
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    public string DriverName => "SDP_PROXY Driver";

    private readonly ProxyVpnDevice _proxyVpnDevice;
    /// <summary>
    /// Last config handed to the device, compared with == to skip redeploying the same config; null
    /// means nothing is deployed.
    /// </summary>
    private SiteConfig _siteConfig;

    private ProxyVpnDriver(ProxyVpnDevice proxyVpnDevice)
    {
        _proxyVpnDevice = proxyVpnDevice;
        _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
        _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
    }

    public static async Task<ProxyVpnDriver> CreateAsync(IProxyAutoConfig proxyAutoConfig)
    {
        var proxyVpnDevice = await ProxyVpnDevice.CreateAsync(proxyAutoConfig, "localhost", 3128, 3198, 10).ConfigureAwait(false);
        return new ProxyVpnDriver(proxyVpnDevice);
    }

    public Task ConnectAsync()
    {
        _proxyVpnDevice.Connect();
        OutOfSync = true;
        Connected = true;
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        Log.Info("Disposing ProxyVpnDriver");
        await CloseAsync().ConfigureAwait(false);
    }

    public Task CloseAsync()
    {
        return UnDeployAsync();
    }

    public Task UnDeployAsync()
    {
        Connected = false;
        OutOfSync = false;
        _siteConfig = null;
        _proxyVpnDevice.Logout(true);
        return Task.CompletedTask;
    }

    public async Task SynchronizeSiteConfigAsync(SiteConfig siteConfig)
    {
        // A call while disconnected is dropped rather than queued, so the config must be sent
        // again after ConnectAsync.
        if (!Connected || _siteConfig == siteConfig)
        {
            return;
        }

        Log.Debug($"Site Config received to deploy '{siteConfig}'");
        var siteConfigToDeploy = SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig);
        var siteConfigToString = Serializer.ToJson(siteConfigToDeploy, null);
        Log.Debug("Deploying '" + siteConfigToString + "'.");

        // Stored before deploying. If DeployAsync throws, it is dropped again, so the same config
        // is deployed on the next call.
        _siteConfig = siteConfig;
        try
        {
            await _proxyVpnDevice.DeployAsync(siteConfigToString, _siteConfig.ClientCertificateP12,
                _siteConfig.CaCert).ConfigureAwait(false);
        }
        catch
        {
            _siteConfig = null;
            throw;
        }
        // Reached only after a successful deploy; if DeployAsync throws, OutOfSync keeps its
        // previous value.
        OutOfSync = false;
    }

    public Task SetLogLevelAsync(LogLevel logLevel)
    {
        return Task.CompletedTask;
    }

    public Task GatewayDisconnectedAsync(List<DisconnectedGateway> disconnectedSites)
    {
        return Task.CompletedTask;
    }

    private void NotifyOnSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        Log.Debug("Notifying sites status change. " + sites.Statuses?.ToArrayString());
        // Listeners get the update before the null check, so updates without statuses still reach
        // them.
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

        if (sites.Statuses == null)
        {
            return;
        }

        // Each site reported as Disconnected is also raised as a control-channel error; for
        // example, statuses {A: Connected, B: Disconnected} raise one error, for B.
        foreach (var sitesStatus in sites.Statuses.Where(sitesStatus =>
                     sitesStatus.Value.SiteState == SiteState.Disconnected))
        {
            OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
        }
    }

    private void NotifyOnControlChannelMessageReceived(string siteId, object message)
    {
        OnControlChannelMessageReceived?.Invoke(siteId, message);
    }

    private void NotifyOnControlChannelErrorReceived(string siteId)
    {
        OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public Task SendControlChannelMessageAsync(VpnDriverControlChannelMessageContract contract)
    {
        // The returned task is already complete, so callers do not wait for any reply from the
        // server.
        _proxyVpnDevice.SendToServer(contract);
        return Task.CompletedTask;
    }
}
