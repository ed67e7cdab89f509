/*
 * Runs a native proxy engine through SdpProxyWrapper and exposes it as an IVpnDevice. The
 * constructor configures the engine's listen ports, callbacks, inherited PAC script, default
 * upstream proxy and no-proxy patterns, then runs it on a background thread. DeployAsync and
 * Restart call RedeployAsync, which tears down registered gateways, starts one connection thread
 * per site through ReconnectSite, waits for the first registration, and then configures DNS and
 * PAC settings. ConnectSiteAsync registers each connected site as a gateway, passing GCHandles
 * that the static native callbacks turn back into the site or device; a closed gateway is
 * reconnected unless a redeploy is running. Site statuses live in _sites and are published through
 * OnSiteStatusChanged, and Logout tears everything down and restores the OS proxy settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// Raised by SetSiteStatus and MarkAllSitesDown with the whole status collection and the device's
/// current IPv4 and IPv6 addresses.
/// </summary>
public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string? ip4, string? ip6);
/// <summary>
/// Raised by SendTo with the site name and the reply text parsed as JSON.
/// </summary>
public delegate void OnProxyControlChannelMessageReceivedDelegate(string? site, JsonNode? message);
/// <summary>
/// Raised by SendToServer with the contract's site id whenever the message was not sent.
/// </summary>
public delegate void OnProxyControlChannelErrorReceivedDelegate(string site);

/// <summary>
/// Settings for the native engine are fixed at construction, while deployments can be applied,
/// restarted and removed many times during the object's lifetime.
/// </summary>
public class ProxyVpnDevice : IVpnDevice
{  
    public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
    public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

    /// <summary>
    /// The deployment being served, or null when there is none. SetSiteStatus and ConnectSiteAsync
    /// do nothing while it is null, and Logout sets it back to null.
    /// </summary>
    VpnDeployment? _vpnDeployment;
    /// <summary>
    /// Status entries keyed by site name. The object also serves as the lock for every status
    /// change and for the event raised afterwards.
    /// </summary>
    private readonly Sites _sites = new();

    /// <summary>
    /// Holds only sites that connected and were registered as gateways, keyed by site name. It is
    /// its own lock, and RedeployAsync's wait loop watches its Count.
    /// </summary>
    private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();
    private readonly object _redeployLock = new();

    /// <summary>
    /// True while DeployAsync or Restart is redeploying. VpnProxySiteClose reads it through
    /// IsRedeploying so that gateways closed during teardown are not reconnected.
    /// </summary>
    private bool _redeploying;

    /// <summary>
    /// Native engine handle from sdp_proxy_new, passed to every wrapper call below.
    /// </summary>
    private readonly nint _proxyPtr;
    private readonly Thread _sdpProxyThread;

    private readonly string _currentPacScript = string.Empty;
    /// <summary>
    /// Static because the static ProxyPacUpdated callback needs it. Each constructor overwrites it,
    /// so the most recently created device's config is the one used.
    /// </summary>
    private static IProxyAutoConfig? _proxyAutoConfig;

    public string? Ip6 => _ip6;
    public string? Ip4 => _ip4;

    //Static callback references, to prevent garbage collection of delegate instances passed to aot runtime
    private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback =
        VpnProxySiteHandlerControlPacket;
    /// <summary>
    /// The native close callback receives the device GCHandle registered in ConnectSiteAsync, while
    /// the control callback receives the site's handle.
    /// </summary>
    private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback =
        VpnProxySiteClose;
    private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
    private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
    private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

    /// <summary>
    /// Kept so DeployAsync can recognise a repeat of the same deployment, and so ConnectSiteAsync
    /// can read the credentials.
    /// </summary>
    private string? _jsonDeployment, _p12, _ca;
    private string? _ip4, _ip6;

    /// <summary>
    /// The OS proxy config captured at creation, written back by Logout when no policy PAC URL is
    /// persisted.
    /// </summary>
    private static OsProxyConfig? _currentOsProxyConfig = null;
    /// <summary>
    /// The last non-empty PAC URL reported by the engine. It is stored even while updates are
    /// disabled, so RedeployAsync can apply it later.
    /// </summary>
    private static string? _currentPacUrl = string.Empty;
    /// <summary>
    /// Set for the duration of RedeployAsync's site and DNS setup, so reported PAC URLs are stored
    /// without changing the OS settings.
    /// </summary>
    private static bool _proxyPacUpdateDisabled = false;

    /// <summary>
    /// The last policy PAC script pushed to the engine. Comparing against it avoids pushing an
    /// identical script again.
    /// </summary>
    private string _enforcePacScript = string.Empty;

    /// <summary>
    /// Set by SdpProxyLoop while sdp_proxy_run blocks; the destructor stops and frees the engine
    /// only while it is true.
    /// </summary>
    private bool _proxyRunning;

    /// <summary>
    /// Volatile because connection threads poll it. Logout clears it, which ends retry loops,
    /// SleepWithCancellation and new ReconnectSite calls.
    /// </summary>
    private volatile bool _keepConnecting = true;
    /// <summary>
    /// Number of running connection threads, changed only with Interlocked in ReconnectSite.
    /// </summary>
    private int _connectingSites;

    private const string _debugName = "VPN Proxy Device";
    private const string _dnsPolicyFallbackServer = "169.254.254.169";

    public bool IsRedeploying => _redeploying;

    /// <summary>
    /// Private so callers go through CreateAsync, which first resolves the OS proxy config and
    /// fetches its PAC script asynchronously.
    /// </summary>
    private ProxyVpnDevice(
        IProxyAutoConfig proxyAutoConfig,
        OsProxyConfig currentOsProxyConfig,
        string currentPacScript,
        string listenHost,
        ushort listenPort,
        ushort listenPacScriptPort,
        sbyte maxListenPorts
        )
    {
        _proxyPtr = SdpProxyWrapper.sdp_proxy_new();

        SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
        // Each range is given as a start port and the maxListenPorts count; with the defaults that
        // is 3128 and 10 for the proxy, and 3198 and 10 for the PAC listener.
        SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);

        // The current log level is passed as an int, and ProxyLog casts the native level back to
        // LogLevel.
        SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
        SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, nint.Zero);
        // The engine reports the URL of the PAC script it serves through this callback, which
        // ProxyPacUpdated handles.
        SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);

        _proxyRunning = false;
        _proxyAutoConfig = proxyAutoConfig;
        _currentOsProxyConfig = currentOsProxyConfig;

        _currentPacScript = currentPacScript;
        // The engine receives the PAC script the OS used before this device started.
        SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

        // Only when the HTTP proxy is the single configured proxy does it become the engine's
        // upstream default, as "server:port"; for example, server "proxy" with port 8080 gives
        // "proxy:8080".
        if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
        {
            Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
        }

        // ProxyOverride is split on ';', and every entry except "<local>" is passed as a no-proxy
        // regexp; for example, "*.corp;<local>" registers only "*.corp".
        if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
        {
            var proxyOverrides = _currentOsProxyConfig.ProxyOverride.Split(';');
            foreach (var proxyOverride in proxyOverrides)
            {
                if (proxyOverride != "<local>")
                {
                    Log.Info("Not using any proxy for hostnames or IPs matching: " + proxyOverride);
                    SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, proxyOverride);
                }
            }
        }

        Log.Info("Running Evsatix Sdp Proxy");
        // A background thread, so it does not keep the process alive; it runs SdpProxyLoop, which
        // blocks inside sdp_proxy_run.
        _sdpProxyThread = new Thread(SdpProxyLoop)
        {
            IsBackground = true
        };
        _sdpProxyThread.Start();
    }

    public static async Task<ProxyVpnDevice> CreateAsync(
        IProxyAutoConfig? proxyAutoConfig = null,
        string listenHost = "localhost",
        ushort listenPort = 3128,
        ushort listenPacScriptPort = 3198,
        sbyte maxListenPorts = 10)
    {
        // A null config becomes a NullProxyAutoConfig, so the rest of the device never checks for
        // one.
        var resolvedProxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
        var currentOsProxyConfig = resolvedProxyAutoConfig.GetOsProxyConfig();

        // see if the current os proxy config is a sdp proxy pac script and disable it
        if (
            currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" + listenHost + ":") &&
            currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
        {
            currentOsProxyConfig.AutoConfigUrl = "";
            currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
            resolvedProxyAutoConfig.SetOsProxyConfig(currentOsProxyConfig);
        }

        // Read after the clearing above, so the captured script never comes from a URL of this
        // proxy's own shape.
        var currentPacScript = await currentOsProxyConfig.GetProxyAutoConfigScriptAsync()
            .ConfigureAwait(false);

        return new ProxyVpnDevice(
            resolvedProxyAutoConfig,
            currentOsProxyConfig,
            currentPacScript,
            listenHost,
            listenPort,
            listenPacScriptPort,
            maxListenPorts);
    }

    /// <summary>
    ///     Destructor
    /// </summary>
    ~ProxyVpnDevice()
    {
        // Stops the engine, waits for the loop thread to return, and frees the native handle, but
        // only while the loop is marked running.
        if (_proxyRunning && _proxyPtr != nint.Zero)
        {
            Log.Info("Stopping SdpProxy Loop Thread.");
            SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);

            Log.Info("Waiting for SdpProxy loop thread to stop.");
            _sdpProxyThread.Join();

            SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
            Log.Info("SdpProxy loop thread stopped.");
        }
    }

    public void Connect()
    {
        //No-op
    }

    /// <summary>
    /// Native control-packet callback. param is the site's GCHandle from ConnectSiteAsync, and len
    /// bytes are copied from native memory into a managed array before the site handles them.
    /// </summary>
    protected static void VpnProxySiteHandlerControlPacket(long id, nint buf, int len, nint param)
    {
        var siteGcHandle = GCHandle.FromIntPtr(param);
        var proxySite = (VpnProxySite)siteGcHandle.Target!;

        Log.Debug(
            $"Vpn Control Packet Received on site: '{proxySite?.Name}' ControlPacketLen: {len}");
        var bytes = new byte[len];
        Marshal.Copy(buf, bytes, 0, len);
        proxySite?.HandleControlPacket(bytes, len, true);
    }

    /// <summary>
    /// Native close callback. A zero param is ignored. Otherwise the device is recovered from its
    /// handle and the site is found by native id, then marked Down with empty gateway fields and
    /// reconnected, but only outside a redeploy and only while the site is still registered.
    /// </summary>
    protected static void VpnProxySiteClose(long id, nint param)
    {
        if (param == nint.Zero) return;

        var deviceGcHandle = GCHandle.FromIntPtr(param);
        var device = (ProxyVpnDevice?)deviceGcHandle.Target;
        var site = device?.GetProxySiteByVpnId(id);

        if (device?.IsRedeploying == false && site is not null)
        {
            Log.Info(
                "Vpn Site '" + site.Name + "' closed. Reconnecting.");

            device.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);

            device.ReconnectSite(site);
        }
    }

    protected static void ProxyError(string message, nint param)
    {
        Log.Error(_debugName.CreateCallerLog("Error: " + message));
    }

    /// <summary>
    /// Maps the native integer level back to LogLevel and logs with the device prefix; an unknown
    /// level is logged as a warning that includes the message.
    /// </summary>
    protected static void ProxyLog(string message, int level)
    {
        switch ((LogLevel)level)
        {
            case LogLevel.Debug:
                Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Dump:
                Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Error:
                Log.Error(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Fatal:
                Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Info:
                Log.Info(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Trace:
                Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                break;

            case LogLevel.Warn:
                Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                break;

            default:
                Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message));
                break;
        }
    }

    /// <summary>
    /// Null or empty URLs are ignored. Otherwise the URL is remembered, and unless updates are
    /// disabled, an OsProxyConfig with only the auto-config fields set is written to the OS.
    /// </summary>
    protected static void ProxyPacUpdated(string? pacurl)
    {
        if (!string.IsNullOrEmpty(pacurl))
        {
            _currentPacUrl = pacurl;
            if (!_proxyPacUpdateDisabled)
            {
                Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                var proxyConfig = new OsProxyConfig
                {
                    AutoConfigUrl = pacurl,
                    IsAutoConfigUrlEnabled = true
                };

                _proxyAutoConfig?.SetOsProxyConfig(proxyConfig);
            }
        }
    }

    /// <summary>
    /// Linear scan under the registry lock. It returns null once the site is no longer registered,
    /// for example after Logout or RedeployAsync clears the dictionary.
    /// </summary>
    public VpnProxySite? GetProxySiteByVpnId(long id)
    {
        lock (_vpnProxySites)
        {
            foreach (var site in _vpnProxySites)
            {
                if (site.Value.ProxySiteId == id)
                {
                    return site.Value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Packets are not written through this device; the call only logs and reports success.
    /// </summary>
    public bool WritePacket(byte[] pkt, int len)
    {
        Log.Info("WritePacket: Do Nothing");
        return true;
    }

    /// <summary>
    /// Ignored when there is no deployment or the site is null. ConvertToSiteStatus produces
    /// key/value entries that are merged into the statuses, and the change event is raised inside
    /// the same lock.
    /// </summary>
    public void SetSiteStatus(
        string? site,
        string? gatewayId,
        string? gatewayHost,
        string? gatewayIp,
        VpnSiteStatus status,
        VpnErrorCode vpnErrorCode,
        string? natMode = null
    )
    {
        if (_vpnDeployment == null) return;
        if (site == null)
        {
            Log.Warn($"SetSiteStatus called with null site; skipping.");
            return;
        }
        Log.Info($"Update Site Status '{site}' - Status: {status}");

        lock (_sites)
        {
            var replacements = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost,
                gatewayIp, status, vpnErrorCode, natMode);
            foreach (var (key, value) in replacements)
            {
                if (_sites.Statuses == null) continue;
                
                _sites.Statuses[key] = value;
            }

            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    /// <summary>
    /// Sleeps in chunks of up to 100 ms and returns false as soon as _keepConnecting is cleared.
    /// For 5000 ms, if Logout clears the flag after 1200 ms, it returns false about 100 ms later
    /// instead of finishing the wait.
    /// </summary>
    private bool SleepWithCancellation(int milliseconds)
    {
        while (milliseconds > 0 && _keepConnecting)
        {
            var chunk = Math.Min(100, milliseconds);
            Thread.Sleep(chunk);
            milliseconds -= chunk;
        }
        return _keepConnecting;
    }

    /// <summary>
    /// Null arguments are logged and ignored, and the exact same three strings are skipped. A
    /// deployment that deserialises Equal to the current one is also skipped; anything else is
    /// stored and redeployed while the redeploy flag is set.
    /// </summary>
    public async Task DeployAsync(string deploymentJson, string p12, string ca)
    {
        if (deploymentJson == null || p12 == null || ca == null)
        {
            Log.Warn($"Got bad deployment " + deploymentJson + " * " + ca);
            return;
        }

        if (_vpnDeployment != null && deploymentJson == _jsonDeployment
                                   && p12 == _p12 && ca == _ca)
        {
            return;
        }

        var deployment = Serializer.ToObject<VpnDeployment>(deploymentJson);
        if (deployment?.Equals(_vpnDeployment) == true) return;

        // The flag is raised before any state changes, so close callbacks fired while old gateways
        // are torn down do not trigger reconnects.
        lock (_redeployLock)
        {
            _redeploying = true;
        }

        try
        {
            _p12 = p12;
            _ca = ca;
            _jsonDeployment = deploymentJson;
            _vpnDeployment = deployment;

            await RedeployAsync().ConfigureAwait(false);
        }
        finally
        {
            lock (_redeployLock)
            {
                _redeploying = false;
            }
        }
    }

    public void SendToServer(VpnDriverControlChannelMessageContract contract)
    {
        // Masks token values for the log line only. For example, "claimsToken":"abc" becomes
        // "claimsToken":"*"; the pattern matches the quoted key, the ':' and the quoted value.
        var noCredMessage = Regex.Replace(Serializer.ToJson(contract), "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");

        bool res = false;

        // Nothing is sent without deployment sites, without a site id, or when the site is not
        // registered. In each of those cases, and when the site's send fails, res stays false and
        // the error event fires.
        if (_vpnDeployment?.Sites == null)
        {
            Log.Info("SendToServer: no active deployment. Cannot send message.");
        } 
        else if (contract.SiteId == null)
        {
            Log.Info("SendToServer called with null contract site ID. Cannot send message.");
        }
        else
        {
            // Locks the deployment's site list, the same object Logout locks while it unregisters
            // sites.
            lock (_vpnDeployment.Sites)
            {
                // A site that is not registered (yet) sends nothing, which is reported below.
                if (_vpnProxySites.TryGetValue(contract.SiteId, out var site))
                {
                    Log.Debug("SendToServer / " + site.Name + " : " + noCredMessage);
                    // Only the contract's Message part is serialised and sent, not the whole
                    // contract.
                    res = site.SendTo(Serializer.ToJson(contract.Message));
                }
            }
        }

        if (!res && OnControlChannelErrorReceived is not null)
        {
            OnControlChannelErrorReceived(contract.SiteId!);
        }
    }

    public void SendTo(string? site, string msg)
    {
        Log.Debug("SendTo reply " + msg);
        // The reply text is parsed as JSON before the message event is raised with the site name.
        var resObj = Serializer.ToObject<JsonNode>(msg);
        OnControlChannelMessageReceived?.Invoke(site, resObj);
    }

    /// <summary>
    /// Returns immediately if a redeploy is already running. Otherwise a new thread runs
    /// Logout(false), which only logs because teardown requires undeploy, waits one second, and
    /// redeploys with newSites false so the existing status entries are kept.
    /// </summary>
    public void Restart()
    {
        Log.Info("Restarting connection with all sites");

        lock (_redeployLock)
        {
            if (_redeploying) return;
            _redeploying = true;
        }

        var redeployThread = new Thread(() =>
        {
            try
            {
                Logout(false);
                Thread.Sleep(1000);

                RedeployAsync(false).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        });
        redeployThread.Start();
    }

    /// <summary>
    /// Teardown happens only when undeploy is true and a deployment exists. State and credentials
    /// are cleared first, then each registered site is unregistered, all statuses are marked down,
    /// and the OS proxy settings are set from the deployment or restored.
    /// </summary>
    public void Logout(bool undeploy = true)
    {
        Log.Info($"Logout undeploy={undeploy}");
        List<VpnSite>? currentSites;
        if (undeploy && _vpnDeployment != null)
        {
            var deployment = _vpnDeployment;
            currentSites = deployment.Sites;

            // Cleared before teardown so connection retry loops stop and any ReconnectSite call
            // made from a close callback returns at once.
            _keepConnecting = false;
            _vpnDeployment = null;
            _p12 = null;
            _ca = null;
            _jsonDeployment = null;
            _ip4 = null;
            _ip6 = null;

            if (currentSites is not null) lock (currentSites)
            {
                Log.Debug("Sites Logout");
                foreach (var site in currentSites ?? [])
                {
                    if (site.Name == null)
                    {
                        Log.Warn($"Cannot unregister site with null name; skipping.");
                        continue;
                    }
                    if (_vpnProxySites.TryGetValue(site.Name, out var proxySite))
                    {
                        Log.Info($"Unregistering site '" + site.Name + "' from SdpProxy");

                        // Each gateway is removed from the engine, and after a 500 ms pause the
                        // site is logged out and its tunnel closed.
                        SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, proxySite.ProxySiteId);
                        Thread.Sleep(500);
                        proxySite.Logout();
                        proxySite.CloseTunnel(true);
                    }
                }
            }

            // Publishes every site as disconnected before the entries are cleared, so listeners
            // see each site go down.
            MarkAllSitesDown();

            lock (_sites)
            {
                _sites.Statuses?.Clear();
                _vpnProxySites.Clear();
            }

            // When the deployment asks to persist its policy PAC URL, that URL stays in the OS
            // settings; otherwise the config captured at creation is written back.
            if (deployment.ProxyAutoConfigUrlPersist &&
                !string.IsNullOrEmpty(deployment.ProxyAutoConfigUrl))
            {
                Log.Info($"Leaving policy enforced settings to Proxy Auto Config Url: '{deployment.ProxyAutoConfigUrl}'");

                var proxyConfig = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = deployment.ProxyAutoConfigUrl
                };

                _proxyAutoConfig?.SetOsProxyConfig(proxyConfig);
            }
            else
            {
                Log.Info($"Restoring OS Proxy Settings.");
                _proxyAutoConfig?.SetOsProxyConfig(_currentOsProxyConfig);
            }
        }

        Log.Info($"Logout finished");
    }

    /// <summary>
    /// Resets the gateway fields of every status entry, sets the status to "disconnected", and
    /// raises the change event once inside the lock.
    /// </summary>
    private void MarkAllSitesDown()
    {
        lock (_sites)
        {
            foreach (var (siteName, status) in _sites.Statuses ?? [])
            {
                status.Host = null;
                status.Ip = null;
                status.NatMode = null;
                status.Status = "disconnected";
                status.VpnErrorCode = VpnErrorCode.None;
            }

            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    /// <summary>
    /// Returns early without a deployment. With newSites set, it rebuilds one empty status per
    /// named site in deployment order. It then resets the engine, starts every site, waits for a
    /// first registration, configures DNS, and finally applies PAC settings.
    /// </summary>
    private async Task RedeployAsync(bool newSites = true)
    {
        string? firstIp4 = null;
        string? firstIp6 = null;

        if (_vpnDeployment == null)
        {
            Log.Warn($"Deploy nothing");
            return;
        }

        lock (_sites)
        {
            if (newSites)
            {
                _sites.Statuses?.Clear();
                var siteOrder = _vpnDeployment.Sites ?? [];
                foreach (var site in siteOrder)
                {
                    if (site.Name == null)
                    {
                        Log.Warn($"Cannot redeploy site with null name. Skipping.");
                        continue;
                    }
                    if (_sites.Statuses != null) _sites.Statuses[site.Name] = new SiteStatus();
                }
            }
        }

        Log.Info($"Deploying {_vpnDeployment.Sites?.Count} sites");

        // Re-enabled before any site starts, because ReconnectSite and the connection loops stop
        // while the flag is false.
        _keepConnecting = true;
        lock (_vpnProxySites)
        {
            // The proxy is reset only when gateways are registered, and their tunnels are closed.
            // The dictionary is cleared so the wait loop below waits for fresh registrations.
            if (_vpnProxySites.Count > 0)
            {
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                foreach (var proxySite in _vpnProxySites.Values)
                {
                    proxySite.Logout();
                    proxySite.CloseTunnel(false);
                }

                _vpnProxySites.Clear();
            }
        }

        // The first non-null Ip4 and Ip6 across the sites become the device addresses. For
        // example, site A with only Ip6 "x" followed by site B with Ip4 "y" gives _ip4 "y" and
        // _ip6 "x".
        foreach (var vpnSite in _vpnDeployment?.Sites ?? [])
        {
            if (firstIp4 == null) firstIp4 = vpnSite.Ip4;
            if (firstIp6 == null) firstIp6 = vpnSite.Ip6;
            Log.Info($"Site '{vpnSite.Name}' Dynamic routes: " + vpnSite.EntitlementBasedRouting);

            var proxySite = new VpnProxySite(vpnSite, this);
            ReconnectSite(proxySite);

            _ip4 = firstIp4;
            _ip6 = firstIp6;
        }

        Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

        // Until DNS setup finishes, PAC URLs reported by the engine are only stored.
        _proxyPacUpdateDisabled = true;
        // This polls every 500 ms and returns once at least one site has registered in
        // ConnectSiteAsync, or once no site is still trying to connect.
        bool waitConnection = true;
        do
        {
            lock (_vpnProxySites)
            {
                waitConnection = _vpnProxySites.Count == 0 && _connectingSites > 0;
            }

            // The loop sleeps at least once, so this wait always takes at least 500 ms.
            Thread.Sleep(500);
        } while (waitConnection);

        var hasSpecialDnsSettings = false;
        var hasSearchDomains = false;
        var searchDomainServers = new List<string>();
        var dnsServers = new List<string>();
        // Only entries without ':' (IPv4) become default DNS servers, and only when the device has
        // an IPv4 address.
        foreach (var dnsServer in _vpnDeployment?.DnsServers ?? [])
        {
            if (dnsServer.IndexOf(':') == -1 && _ip4 != null)
            {
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                dnsServers.Add(dnsServer);
                Log.Info("Default DNS Server: " + dnsServer);
            }
        }

        foreach (var dnsSearchDomain in _vpnDeployment?.SearchDomains ?? [])
        {
            var serverIp = string.Empty;
            var searchDomain = dnsSearchDomain;

            if (dnsSearchDomain.StartsWith("dns.server."))
            {
                hasSpecialDnsSettings = true;

                var specialSettingsStartIx = ("dns.server.").Length;


                // if is ipv4
                if (dnsSearchDomain.IndexOf(':', specialSettingsStartIx) == -1)
                {
                    var copyDots = 0;

                    var lastPosDot = specialSettingsStartIx;
                    while (copyDots < 4 && (lastPosDot = dnsSearchDomain.IndexOf('.', lastPosDot + 1)) != -1)
                    {
                        copyDots++;
                    }

                    searchDomain = dnsSearchDomain[(lastPosDot + 1)..];
                    serverIp = dnsSearchDomain.Substring(specialSettingsStartIx, lastPosDot - specialSettingsStartIx);

                    // The full entry, not just the address, is collected for the DNS rewriter.
                    searchDomainServers.Add(dnsSearchDomain);
                }
                else //IPv6. [a:b:c::]
                {
                    // A ':' anywhere after the prefix selects this branch, and the first dot
                    // splits the entry; for example, "dns.server.fd00::53.corp" gives serverIp
                    // "fd00::53" and domain "corp". Without a dot, the entry is logged and
                    // dropped.
                    var startIpRange = dnsSearchDomain.IndexOf('.', specialSettingsStartIx);
                    if (startIpRange != -1)
                    {
                        searchDomain = dnsSearchDomain[(startIpRange + 1)..];

                        serverIp = dnsSearchDomain.Substring(specialSettingsStartIx, startIpRange - specialSettingsStartIx);

                        searchDomainServers.Add(dnsSearchDomain);
                    }
                    else
                    {
                        searchDomain = string.Empty;

                        Log.Warn($"Invalid DNS Search Domain: {dnsSearchDomain}");
                    }
                }
            }

            if (searchDomain != string.Empty)
            {
                // The domain "default" with a server adds that server as a default DNS server, and
                // "nxdomain" with a server is skipped. Every other domain, including entries
                // without the prefix, is added as a search domain.
                if (searchDomain == "default" && serverIp != string.Empty)
                {
                    Log.Info("Found special DNS domain " + ".default");
                    Log.Info("Default DNS Server: " + serverIp);
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, serverIp);
                    dnsServers.Add(serverIp);
                }
                else if (searchDomain == "nxdomain" && serverIp != string.Empty)
                {
                    // Skip nxdomain default route
                    Log.Info("Skipping special DNS domain " + ".nxdomain");
                }
                else
                {
                    hasSearchDomains = true;

                    SdpProxyWrapper.sdp_proxy_add_dns_search_domain(
                        _proxyPtr,
                        searchDomain
                    );

                    if (serverIp != string.Empty)
                    {
                        Log.Info($"DNS Server {serverIp} will be used for Domain: {searchDomain}");
                    }
                    else
                    {
                        Log.Info($"DNS Domain {searchDomain} added");
                    }
                }
            }
        }

        // Apparently if the dns.server.* is not set and we have dns search domains,
        // we need to set the default dns server to use.
        if (dnsServers.Count == 0 & hasSearchDomains && _ip4 != null)
        {
            Log.Info($"No default DNS Server configured. Using fallback DNS Server: {_dnsPolicyFallbackServer}");
            // The fallback is added only when the device has an IPv4 address.
            SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
            dnsServers.Add(_dnsPolicyFallbackServer);
        }

        var dnsServersJoined = string.Join(",", dnsServers);
        var searchDomainServersJoined = string.Join(",", searchDomainServers);

        if (hasSpecialDnsSettings)
        {
            // enabling any dns search domain server will enable the dns policy rules on SdpProxy
            SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(
                _proxyPtr,
                dnsServersJoined,
                searchDomainServersJoined
            );
        }

        _proxyPacUpdateDisabled = false;
        // Applies the PAC URL the engine reported during setup; if none has been reported yet, the
        // empty value makes this call do nothing.
        ProxyPacUpdated(_currentPacUrl);

        // if we have a proxy auto config url from policy, replace the current pac file contents
        // with one generated by it
        if (!string.IsNullOrEmpty(_vpnDeployment?.ProxyAutoConfigUrl))
        {
            Log.Info($"Using Proxy Auto Config URL from policy: {_vpnDeployment.ProxyAutoConfigUrl}");
            var proxyConfig = new OsProxyConfig
            {
                IsAutoConfigUrlEnabled = true,
                AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
            };

            var policyPacScript = await proxyConfig.GetProxyAutoConfigScriptAsync()
                .ConfigureAwait(false);

            Log.Debug($"Pac File Content {policyPacScript}");

            // check if it changed
            if (_enforcePacScript != policyPacScript)
            {
                // update script
                SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, policyPacScript);

                // update the reference value
                _enforcePacScript = policyPacScript;
            }
        }
        else
        {
            // Reset when the policy has no URL, so a later policy URL is pushed even if its script
            // matches the earlier one.
            _enforcePacScript = string.Empty;
        }
    }

    /// <summary>
    ///     Reconnect to site
    ///     The new route to gateway is added transparently by SDP proxy
    ///     the old route to the gateway is removed transparently too
    /// </summary>
    /// <param name="site"></param>
    public void ReconnectSite(VpnProxySite site)
    {
        // Does nothing once Logout has cleared _keepConnecting.
        if (!_keepConnecting) return;

        // take the old sdp proxy instance for this site instance
        if (site.ProxySiteId != -1)
        {
            // attempt to delete the gateway
            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
            // The pause comes between deleting the old gateway and closing the site's tunnel.
            Thread.Sleep(500);

            // reset this site proxy id and tunnel
            site.ProxySiteId = -1;
            site.CloseTunnel(true);

            Log.Info("Reconnecting to Site: '" + site.Name + "'");
        }

        // Incremented before the thread starts so RedeployAsync's wait loop already counts it; the
        // finally block decrements it however the connection ends.
        Interlocked.Increment(ref _connectingSites);
        var thread = new Thread(() =>
        {
            try
            {
                ConnectSiteAsync(site).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            finally
            {
                Interlocked.Decrement(ref _connectingSites);
            }
        });
        thread.IsBackground = true;
        thread.Start();

        // The short pause staggers the start of each site's connection thread.
        Thread.Sleep(50);
    }

    /// <summary>
    /// Credentials are read once into locals, and the loop runs until a connection succeeds or
    /// _keepConnecting is cleared. Certificate-type errors are retried five times at 5 s intervals,
    /// and the sixth failure marks the site Down with that error; any other error is retried every
    /// 2 s.
    /// </summary>
    private async Task ConnectSiteAsync(VpnProxySite site)
    {
        if (site.Name == null)
        {
            Log.Warn($"Cannot connect to a site with a null name; skipping.");
            return;
        }
        if (_vpnDeployment == null)
        {
            Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
            return;
        }

        var p12 = _p12;
        var ca = _ca;
        if (p12 == null || ca == null)
        {
            Log.Info("Credentials cleared. Aborting connection to site " + site.Name);
            return;
        }
        int certFailuresCount = 0;

        while (_keepConnecting)
        {
            var errorCode = await site.ConnectAsync(p12, ca).ConfigureAwait(false);
            if (errorCode == VpnErrorCode.Ok)
            {
                Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");

                // The handles keep the site and device reachable for the native control and close
                // callbacks registered with the gateway.
                var siteGcHandle = GCHandle.Alloc(site);
                var deviceGcHandle = GCHandle.Alloc(this);
                site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
                    _proxyPtr,
                    site.Name ?? "",
                    site.Ip4 ?? "",
                    site.Ip6 ?? "",
                    site.Tunnel,
                    vpnCtrlCallback,
                    GCHandle.ToIntPtr(siteGcHandle),
                    vpnCloseCallback,
                    GCHandle.ToIntPtr(deviceGcHandle)
                );

                Log.Info("Site '" + site.Name + "' registered in SdpProxy");
                if (site.Name == null)
                {
                    Log.Warn($"Cannot register site with null name in _vpnProxySites; skipping.");
                } else
                {
                    lock (_vpnProxySites)
                    {
                        // Registering under the same name replaces the earlier entry.
                        _vpnProxySites[site.Name] = site;
                    }
                }

                Log.Info("Registering routes for '" + site.Name + "'");
                // add custom route
                foreach (var route in site.Routes ?? [])
                {
                    var ipAddrV = route.Split('/');
                    if ((ipAddrV[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (ipAddrV[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug("Site '" + site.Name + "' Static route: " + route);
                    }
                }

                // add custom exclude routes
                foreach (var exclude in site.ExcludedRoutes)
                {
                    var ipAddrV = exclude.Split('/');
                    if ((ipAddrV[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (ipAddrV[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteExcludedRoute(site.ProxySiteId, exclude);
                        Log.Debug("Site '" + site.Name + "' Excluded route: " + exclude);
                    }
                }

                // add dynamic routes
                foreach (var route in site.DynamicRoutes)
                {
                    var ipAddrV = route.Split('/');
                    if ((ipAddrV[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (ipAddrV[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                    }
                }

                break;
            }

            // certificate errors can be caused by expired certificates, clock skew or network issues
            // we retry the connection a few times before giving up
            if (errorCode == VpnErrorCode.BadClientCertificate ||
                errorCode == VpnErrorCode.BadServerCertificate ||
                errorCode == VpnErrorCode.BadCACertificate ||
                errorCode == VpnErrorCode.ServerNameError ||
                errorCode == VpnErrorCode.CrlMissing ||
                errorCode == VpnErrorCode.CrlCertRevoked)
            {
                certFailuresCount++;

                // Attempts 1 to 5 increment the count and retry. The sixth certificate failure
                // makes the count 6 and ends the loop.
                if (certFailuresCount <= 5)
                {
                    Log.Warn($"SSL Error ({errorCode}) while connecting with site. Certificate errors can be caused by expired certificates, clock skew or network issues. Retrying connection. Attempt {certFailuresCount}/5");
                    if (SleepWithCancellation(5000)) continue;
                    else break;
                }

                Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                SetSiteStatus(site.Name, null, null, null, VpnSiteStatus.Down, errorCode);
                break;
            }

            if (SleepWithCancellation(2000)) continue;
            else break;
        }
    }

    /// <summary>
    /// Acts only with a native handle. The route is split at '/', and the address and prefix length
    /// are passed separately, with the site's native id choosing the gateway.
    /// </summary>
    public void AddSiteRoute(long siteId, string? route)
    {
        if (_proxyPtr != nint.Zero)
        {
            // route -> 192.168.100.0/24
            var ipAddrV = route.Split('/');
            Log.Debug($"Adding route {route} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, ipAddrV[0], ipAddrV[1], siteId);
        }
    }

    /// <summary>
    /// Same split and handle check as AddSiteRoute, but the route is registered as excluded for
    /// that gateway.
    /// </summary>
    public void AddSiteExcludedRoute(long siteId, string? route)
    {
        if (_proxyPtr != nint.Zero)
        {
            // route -> 192.168.100.0/24
            var ipAddrV = route.Split('/');
            Log.Debug($"Adding Excluded route {route} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, ipAddrV[0], ipAddrV[1], siteId);
        }
    }

    /// <summary>
    /// Removes a route added through AddSiteRoute, using the same address and prefix split.
    /// </summary>
    public void RemoveSiteRoute(long siteId, string? route)
    {
        if (_proxyPtr != nint.Zero)
        {
            // route -> 192.168.100.0/24
            var ipAddrV = route.Split('/');
            Log.Debug($"Removing route {route} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, ipAddrV[0], ipAddrV[1], siteId);
        }
    }

    /// <summary>
    /// Removes an excluded route using the same address and prefix split.
    /// </summary>
    public void RemoveSiteExcludedRoute(long siteId, string? route)
    {
        if (_proxyPtr != nint.Zero)
        {
            // route -> 192.168.100.0/24
            var ipAddrV = route.Split('/');
            Log.Debug($"Removing Excluded route {route} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, ipAddrV[0], ipAddrV[1], siteId);
        }
    }

    private void SdpProxyLoop()
    {
        // sdp_proxy_run blocks for the life of the proxy, and a nonzero result is logged as an
        // error.
        _proxyRunning = true;

        if (_proxyPtr != nint.Zero)
        {
            int err = SdpProxyWrapper.sdp_proxy_run(_proxyPtr);
            if (err != 0)
            {
                Log.Error(_debugName.CreateCallerLog("SdpProxy Aborted!"));
            }
        }

        // Cleared once the run returns, so the destructor does not try to stop an engine that has
        // already ended.
        _proxyRunning = false;
    }
}
