/*
 * Builds the long-lived logic objects in its constructor and supplies the session factory that
 * SessionCollectionLogic calls for each profile. SetupLogic, StatusProvider and
 * SessionCollectionLogic are created in that order and wired together, and setup updates flow into
 * the session collection. Every session gets a new TokenProvider and its own controller stack from
 * CreateControllerLoginApi. The VPN driver, by contrast, is a single AsyncLazy shared by all
 * sessions. The telemetry bootstrapper receives a callback that reads the current session's tokens
 * to find collector endpoints.
 */
using Microsoft.VisualStudio.Threading;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Telemetry;
using Shared.Telemetry.Uplink;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Joins the setup, the UI facade, the sessions and the business loop over the platform's stores
/// and tools. Each session gets its own tokens, certificates and controller link.
/// </summary>
public class LogicFactory
{
    /// <summary>
    /// Each ControllerApi built here gets this timeout in seconds, including the one SetupLogic
    /// uses.
    /// </summary>
    private const int ControllerConnectionTimeoutSeconds = 10;

    private readonly Setup _setup;
    private readonly AppConfiguration _appConfiguration;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly IShortcutHandler _shortcutHandler;
    private readonly int _processLoopWait;
    /// <summary>
    /// Wraps createVpnDriverAsync, so the driver is created on the first GetValueAsync, and every
    /// later call gets the same task.
    /// </summary>
    private readonly AsyncLazy<IVpnDriver> _vpnDriver;
    private readonly LogPackageHandler _logPackageHandler;

    /// <summary>
    /// The VPN driver is made once, when a session first needs it.
    /// </summary>
    public LogicFactory(Setup setup, AppConfiguration appConfiguration, AppSettings appSettings, LogPackageHandler logPackageHandler,
        ISystemInformationProvider systemInformationProvider, IVersionUpdateLogic versionUpdateLogic, IShortcutHandler shortcutHandler,
        Func<Task<IVpnDriver>> createVpnDriverAsync, int processLoopWait, Os osInformation, TelemetryBootstrapper telemetryBootstrapper)
    {
        // The null argument means no JoinableTaskFactory is given to the AsyncLazy.
        _vpnDriver = new AsyncLazy<IVpnDriver>(createVpnDriverAsync, null);
        _logPackageHandler = logPackageHandler;
        _setup = setup;
        _appConfiguration = appConfiguration;
        _systemInformationProvider = systemInformationProvider;
        _versionUpdateLogic = versionUpdateLogic;
        _shortcutHandler = shortcutHandler;
        _processLoopWait = processLoopWait;
        OsInformation = osInformation;
        TelemetryBootstrapper = telemetryBootstrapper;
        TelemetryBootstrapper.CollectorTargets = () => (setup.CurrentSessionLogic?.TokenProvider.AuthorizationData?.Tokens ?? [])
            .Select(token => token.SiteInfo.OtelCollector.Endpoint).OfType<OtelCollectorEndpoint>()
            .SelectMany(endpoint => new[] { endpoint.Ipv4, endpoint.Ipv6 }
                .Where(ip => System.Net.IPAddress.TryParse(ip, out _)).Select(ip => new OtlpCollectorTarget(ip!, endpoint.Port)))
            .Distinct().ToList();

        // The factory builds a separate controller link over a new TokenProvider with no sign-in
        // telemetry, and hands SetupLogic only its ControllerLoginApi.
        SetupLogic = new SetupLogic(setup, appConfiguration.SettingsManager, () => CreateControllerLoginApi(new TokenProvider(), null).Item1);
        StatusProvider = new StatusProvider(SetupLogic, logPackageHandler, appConfiguration.SettingsManager,
            appConfiguration.SecureStorage, systemInformationProvider, versionUpdateLogic, appSettings, setup);
        // CreateSessionLogicAsync is passed as a method group, so the collection decides when
        // sessions are built.
        SessionCollectionLogic = new SessionCollectionLogic(setup, CreateSessionLogicAsync);
        // Assigned after construction because StatusProvider exists before SessionCollectionLogic
        // does.
        StatusProvider.SessionCollectionLogic = SessionCollectionLogic;
        // Setup changes reach the session collection through this subscription.
        SetupLogic.OnSetupUpdated += SessionCollectionLogic.HandleSetupUpdated;
    }

    public SetupLogic SetupLogic { get; }

    public StatusProvider StatusProvider { get; }

    public SessionCollectionLogic SessionCollectionLogic { get; }

    public Os OsInformation { get; }

    public TelemetryBootstrapper TelemetryBootstrapper { get; }

    public BusinessLogic CreateBusinessLogic(bool waitForReady)
    {
        // waitForReady is passed through unchanged.
        return BusinessLogic.Create(SetupLogic, StatusProvider, SessionCollectionLogic, _processLoopWait, waitForReady);
    }

    /// <summary>
    /// The controller link of one sign-in: its API over a certificate provider of the given tokens.
    /// </summary>
    private (ControllerLoginApi, ControllerApi, CertificateProvider, DeviceClaimsHandler) CreateControllerLoginApi(
        TokenProvider tokenProvider, SigninTelemetryScope? signinTelemetry)
    {
        var settingsManager = _appConfiguration.SettingsManager;
        // The certificate provider and ControllerApi share the caller's TokenProvider, so tokens
        // stored during sign-in serve both.
        var certificateProvider = new CertificateProvider(_appConfiguration.SecureStorage, tokenProvider);
        var deviceClaimsHandler = new DeviceClaimsHandler(_systemInformationProvider, settingsManager);
        var controllerApi = new ControllerApi(_appConfiguration.SecureStorage, _systemInformationProvider, certificateProvider,
            tokenProvider, _setup, deviceClaimsHandler, new OverrideSrcIpProvider(), ControllerConnectionTimeoutSeconds);
        // ControllerLoginApi wraps the ControllerApi built just above and the same certificate
        // provider.
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, _appConfiguration.SecureStorage,
            tokenProvider, settingsManager.ProtectionProfileMode, signinTelemetry);
        return (controllerLoginApi, controllerApi, certificateProvider, deviceClaimsHandler);
    }

    private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
    {
        // A new TokenProvider per session keeps each profile's tokens apart.
        var tokenProvider = new TokenProvider();
        // The scope is named after the profile, and its Signin part goes to both the login API and
        // the login logic.
        var telemetry = new SessionTelemetryScope(TelemetryBootstrapper.ActivitySource, profile.Name);
        var (controllerLoginApi, controllerApi, certificateProvider, deviceClaimsHandler) = CreateControllerLoginApi(tokenProvider, telemetry.Signin);
        var actionCenter = new ActionCenter(_shortcutHandler);
        var settingsManager = _appConfiguration.SettingsManager;
        var loginLogicFactory = new LoginLogicFactory(actionCenter, StatusProvider.AppSettings, controllerLoginApi,
            _appConfiguration.SecureStorage, settingsManager, _appConfiguration.ConfiguratorManager, telemetry.Signin);
        // The lambda reads the shared AsyncLazy only when a session asks for the driver, so
        // building a session does not create it.
        var connectedLogicFactory = new ConnectedLogicFactory(tokenProvider, certificateProvider, _systemInformationProvider,
            controllerApi, actionCenter, settingsManager, () => _vpnDriver.GetValueAsync(), deviceClaimsHandler, _logPackageHandler,
            new Fido2Authenticator(_appConfiguration.SecureStorage), _appConfiguration.PlatformTools);
        Log.Debug($"Creating the session of {profile.ToLogString()}.");
        // All the session's objects built above are handed to SessionLogic.CreateAsync, which is
        // awaited before the session is returned.
        return await SessionLogic.CreateAsync(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory,
            connectedLogicFactory, _appConfiguration, _versionUpdateLogic, StatusProvider, new SessionDetailsHandler(),
            certificateProvider, StatusProvider.AppSettings.ClientType, controllerApi, controllerLoginApi, telemetry).ConfigureAwait(false);
    }
}
