using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Drives the VPN driver with the session's site config and hands the states it reports to the
/// site status provider. A deployment waits for the tunnels, so it runs off the business loop. A
/// driver whose link is lost gets the sites again once it is back; its pause holds the session.
/// </summary>
public class VpnDriverLogic : IAsyncDisposable
{
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly Func<Task<IVpnDriver>> _getDriverAsync;
    private readonly IPlatformTools _platformTools;
    private IVpnDriver? _driver;
    private SiteConfig? _pendingConfig;
    private Task? _deployment;
    private bool _lost;

    public VpnDriverLogic(SiteStatusProvider siteStatusProvider, Func<Task<IVpnDriver>> getDriverAsync, IPlatformTools platformTools)
    {
        _siteStatusProvider = siteStatusProvider;
        _getDriverAsync = getDriverAsync;
        _platformTools = platformTools;
        _pendingConfig = siteStatusProvider.SiteConfig;
        _siteStatusProvider.OnSiteConfigChanged += HandleSiteConfigChanged;
    }

    /// <summary>
    /// Seconds without traffic, as the driver reports them.
    /// </summary>
    public event Action<uint>? OnNetworkIdleStatus;

    public LogicStatus Status =>
        _pendingConfig != null || _deployment is { IsCompleted: false } || _driver?.OutOfSync == true
            ? LogicStatus.Working
            : LogicStatus.Idle;

    public async Task ProcessAsync(Time currentTime)
    {
        if (_driver == null)
        {
            _driver = await _getDriverAsync().ConfigureAwait(false);
            _driver.OnSiteStatusChanged += HandleSiteStatusChanged;
            _driver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            _driver.OnError += HandleError;
            _driver.OnConnectionChanged += HandleConnectionChanged;
            if (_driver is TunVpnDriver tunDriver)
            {
                tunDriver.OnPauseOrResumeReceived += HandlePauseOrResume;
            }
        }

        if (_deployment is { IsCompleted: false })
        {
            return;
        }

        if (_deployment is { IsFaulted: true })
        {
            Log.Error($"Deploying the sites failed: {_deployment.Exception?.GetBaseException().Message}");
        }

        var siteConfig = Interlocked.Exchange(ref _pendingConfig, null);
        if (siteConfig == null)
        {
            return;
        }

        if (!_driver.Connected)
        {
            try
            {
                await _driver.ConnectAsync().ConfigureAwait(false);
                await _driver.SetLogLevelAsync(Enum.TryParse(Log.Level.ToString(), out LogLevel level) ? level : LogLevel.Info)
                    .ConfigureAwait(false);
            }
            catch (IOException e)
            {
                HandleConnectionChanged(false);
                Log.Debug($"The VPN driver '{_driver.DriverName}' is not back yet: {e.Message}");
                _pendingConfig ??= siteConfig;
                return;
            }
            catch (OperationFailedException e)
            {
                Log.Warn($"The VPN driver '{_driver.DriverName}' keeps its log level: {e.Message}");
            }

            _lost = false;
        }

        var driver = _driver;
        _deployment = siteConfig.Sites.Count == 0
            ? driver.UnDeployAsync()
            : Task.Run(() => driver.SynchronizeSiteConfigAsync(siteConfig));
    }

    public async Task LogExtraInfoAsync()
    {
        Log.Info($"VPN driver '{_driver?.DriverName}': connected {_driver?.Connected}, out of sync {_driver?.OutOfSync}.");
        if (_driver is TunVpnDriver { Connected: true } tunDriver)
        {
            await tunDriver.LogExtraInfoAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A lost link takes the sites again once the driver is back. A driver that cannot be reached
    /// is one whose link is lost, and the loss is told once until the driver is reached again.
    /// </summary>
    private void HandleConnectionChanged(bool connected)
    {
        if (!connected && !_lost)
        {
            _lost = true;
            Log.Warn($"The link to the VPN driver '{_driver?.DriverName}' is lost.");
            _pendingConfig ??= _siteStatusProvider.SiteConfig;
        }
    }

    private void HandlePauseOrResume(bool pause)
    {
        _platformTools.Pause = pause;
    }

    private void HandleSiteConfigChanged(SiteConfig siteConfig)
    {
        _pendingConfig = siteConfig;
    }

    private void HandleSiteStatusChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
    {
        _siteStatusProvider.UpdateSiteStatuses(sites);
    }

    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        OnNetworkIdleStatus?.Invoke(secondsIdle);
    }

    private void HandleError(VpnErrorCode errorCode, string? message)
    {
        Log.Error($"VPN driver error {errorCode}: {message}");
    }

    /// <summary>
    /// Tears the session's tunnels down; a driver that is gone carries none.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _siteStatusProvider.OnSiteConfigChanged -= HandleSiteConfigChanged;
        if (_driver == null)
        {
            return;
        }

        _driver.OnSiteStatusChanged -= HandleSiteStatusChanged;
        _driver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
        _driver.OnError -= HandleError;
        _driver.OnConnectionChanged -= HandleConnectionChanged;
        if (_driver is TunVpnDriver tunDriver)
        {
            tunDriver.OnPauseOrResumeReceived -= HandlePauseOrResume;
        }

        if (_driver.Connected)
        {
            await _driver.UnDeployAsync().ConfigureAwait(false);
        }
    }
}
