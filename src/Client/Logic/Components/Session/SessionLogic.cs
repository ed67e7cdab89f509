/*
 * Runs one signed-in session for a profile as a small state machine: idle, logging in, logged in
 * and disconnecting. CreateAsync builds the instance and asks to move into LoggingInState. Each
 * ProcessAsync tick first applies any state that Logout queued, then runs the current state; the
 * internal methods ProcessLoggingInAsync, ProcessSubLogicAsync and ProcessDisconnectingAsync hold
 * the per-state work. PrepareStateAsync and DiscardStateAsync, switched on state type, create and
 * release the sub-logics (login, device network, VPN driver, user actions, sites, client apps,
 * controller). Events from the token provider, controller APIs, device network and VPN driver feed
 * status pushes, idle tracking, collective failover and profile settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Base.Primitives;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using static Shared.Client.App.Toggle;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Client.Vpn.Exceptions;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Telemetry;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Serves as both the state logic and the session interface, and is handed as `this` to every state
/// object it creates, such as new LoggingInState(this) and new DisconnectingState(this).
/// </summary>
public class SessionLogic : IStateLogic, ISessionLogic
{
    /// <summary>
    /// Backing field for ClientSettings; the entitlement handler and ProcessDisconnectingAsync read
    /// it directly.
    /// </summary>
    private ControllerDefinedClientSettings? _clientSettings;
    private string? _helpUrl;
    private readonly StatusProvider _statusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly IPlatformTools _platformTools;
    private readonly ClientType _clientType;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly ControllerApi _controllerApi;
    private readonly LoginData _loginData;
    private readonly SessionTelemetryScope _sessionTelemetry;

    /// <summary>
    /// Before login these sub-logic fields are null. PrepareStateAsync fills them when
    /// LoggedInState is prepared, and DiscardStateAsync clears them in two stages, so every use
    /// below is null-guarded.
    /// </summary>
    private VpnDriverLogic? _vpnDriverLogic;
    private ControllerLogic? _controllerLogic;
    private LoginLogic? _loginLogic;
    private UserActionLifeCycleLogic? _userActionLifeCycleLogic;
    private SitesLogic? _sitesLogic;
    private SiteStatusProvider? _siteStatusProvider;
    private IDeviceNetworkLogic? _deviceNetworkLogic;
    private ClientAppLogic? _clientAppLogic;
    /// <summary>
    /// Set by Logout and passed once to the next login logic run. ProcessLoggingInAsync then clears
    /// it, so a sign-out reason is shown only once.
    /// </summary>
    private ErrorMessage? _logoutErrorMessage;
    /// <summary>
    /// Chosen by the last Logout call. Read when disconnecting to decide whether stored credentials
    /// are wiped, and also passed to the login logic.
    /// </summary>
    private bool _removeCredentialsOnLogout;
    /// <summary>
    /// Set at the start of DisposeAsync and never reset. The entitlement handler checks it so no
    /// client update is triggered while tearing down.
    /// </summary>
    private bool _disposing;

    /// <summary>
    /// Starts as SessionIdleState. It is replaced only inside UpdateInternalStateAsync, and only
    /// when the current state accepts the transition.
    /// </summary>
    private SessionLogicState _internalState;
    /// <summary>
    /// Written only by the public Logout. It is cleared after being applied at the start of
    /// ProcessAsync, so a second Logout before then just overwrites it.
    /// </summary>
    private SessionLogicState? _queuedState; // A state transition that is queued for the next logic process update.

    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;

    public IActionCenter ActionCenter { get; }

    public SessionDetailsHandler SessionDetailsHandler { get; }

    /// <summary>
    /// False before login and after disconnect, because there is no site status provider then to
    /// hold the flag.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;

    public Profile Profile { get; set; }

    /// <summary>
    /// Set to UtcNow when the controller probe fails with DNS still answering, and when a
    /// collective failover is accepted.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; set; }

    public Guid? RetryGuid { get; set; }

    public ITokenProvider TokenProvider => _tokenProvider;

    /// <summary>
    /// Every assignment logs and pushes the full current state, even when the value is unchanged,
    /// so UI listeners stay in step with the controller.
    /// </summary>
    public ControllerDefinedClientSettings? ClientSettings
    {
        get => _clientSettings;
        private set
        {
            Log.Debug("New client settings from controller.");
            _clientSettings = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Same push-on-write rule as ClientSettings.
    /// </summary>
    public string? HelpUrl
    {
        get => _helpUrl;
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Built fresh on each read from the lowercase SHA-256 thumbprint of the CA certificate and the
    /// controller URL host. It is null, with a warning, when either is missing, and that null is
    /// passed on to the profile configuration notifications.
    /// </summary>
    private ConfiguringCollectiveIdentifier? ConfiguringCollectiveIdentifier
    {
        get
        {
            if (_certificateProvider.CaCertificate == null)
            {
                Log.Warn("Certificate is null. Cannot create configuring collective identifier.");
                return null;
            }

            if (_loginData.ControllerUrl.Url?.Host == null)
            {
                Log.Warn(
                    "Login data controller URL is invalid or null. Cannot create configuring collective identifier.");
                return null;
            }

            return new ConfiguringCollectiveIdentifier(_certificateProvider.CaCertificate.GetSha256ThumbprintLower(),
                _loginData.ControllerUrl.Url.Host);
        }
    }

    /// <summary>
    /// Working if either the VPN driver or the sites logic reports Working. It is Idle otherwise,
    /// including when neither exists yet.
    /// </summary>
    public LogicStatus Status
    {
        get
        {
            if (_vpnDriverLogic?.Status == LogicStatus.Working)
            {
                return LogicStatus.Working;
            }

            if (_sitesLogic?.Status == LogicStatus.Working)
            {
                return LogicStatus.Working;
            }

            return LogicStatus.Idle;
        }
    }

    /// <summary>
    /// The constructor is private, so this is the only way to build a session. If the idle state
    /// refuses the move to LoggingInState, the instance is returned still idle and without a login
    /// logic.
    /// </summary>
    public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter, Profile profile,
        ITokenProvider tokenProvider, DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic, StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider, ClientType clientType, ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi, SessionTelemetryScope sessionTelemetry)
    {
        var instance = new SessionLogic(actionCenter, profile, tokenProvider,
            deviceClaimsHandler, loginLogicFactory, connectedLogicFactory, appConfig, versionUpdateLogic, statusProvider, sessionDetailsHandler, certificateProvider, clientType, 
            controllerApi, controllerLoginApi, sessionTelemetry);
        await instance.UpdateInternalStateAsync(new LoggingInState(instance));
        return instance;
    }

    /// <summary>
    /// Guards _lastNetworkActivity, which the VPN driver idle callback and PrepareStateAsync write
    /// and EvaluateIdleTimeoutAsync reads.
    /// </summary>
    private readonly object _networkActivityLock = new();
    /// <summary>
    /// Starts at construction time. It is reset when LoggedInState is prepared, so network idle
    /// time counts from login.
    /// </summary>
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

    private SessionLogic(ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig, IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider,
        ClientType clientType, ControllerApi controllerApi, ControllerLoginApi controllerLoginApi,
        SessionTelemetryScope sessionTelemetry)
    {
        ActionCenter = actionCenter;
        // The idle state is set first; CreateAsync then moves on from it.
        _internalState = new SessionIdleState(this);
        Profile = profile;
        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _clientType = clientType;
        _controllerApi = controllerApi;
        _controllerLoginApi = controllerLoginApi;
        _sessionTelemetry = sessionTelemetry;

        // These checks run before any event is subscribed, so a throw here leaves no handlers
        // attached to the shared services.
        ArgumentNullException.ThrowIfNull(profile.ControllerUrl);
        ArgumentNullException.ThrowIfNull(profile.IdentityProvider);

        // Login data outlives the individual states and is reused for every login, the parked
        // consumables and the sub-logic factories.
        _loginData = new LoginData
        {
            ControllerUrl = profile.ControllerUrl,
            IdentityProvider = profile.IdentityProvider
        };

        // Each subscription made here has a matching removal in DisposeAsync; add new ones to both
        // places.
        ActionCenter.OnAppShortcutLaunchedAsync += HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;

        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;

        _controllerApi.OnForceProfileSettingsAsync += HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
        _versionUpdateLogic.UpdateStateChangedAsync += HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
    }

    /// <summary>
    /// Controller-pushed profile settings are always passed as enforced (true), unlike the
    /// entitlement path, which decides per client type.
    /// </summary>
    private async Task HandleForceProfileSettingsAsync(ProfileSettingsContract profileSettings) =>
        await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(profileSettings,
            ConfiguringCollectiveIdentifier, true).ConfigureAwait(false);

    /// <summary>
    /// Unsubscribes every constructor handler, then disposes the sub-logics that exist. It also
    /// disposes the controller login API and the telemetry scope handed to the constructor. The
    /// fields are not nulled, and _disposing stays set.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Log.Debug("Begin dispose");
        _disposing = true;

        ActionCenter.OnAppShortcutLaunchedAsync -= HandleAppShortcutLaunchedAsync;
        ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;

        SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;

        _versionUpdateLogic.UpdateStateChangedAsync -= HandleUpdateStateChangedAsync;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
        _controllerApi.OnForceProfileSettingsAsync -= HandleForceProfileSettingsAsync;
        _controllerLoginApi.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;

        _logoutErrorMessage = null;

        if (_controllerLogic != null)
        {
            await _controllerLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_loginLogic != null)
        {
            await _loginLogic.DisposeAsync().ConfigureAwait(false);
        }

        if (_sitesLogic != null)
        {
            await _sitesLogic.DisposeAsync().ConfigureAwait(false);
        }

        _siteStatusProvider?.Dispose();

        ReleaseDeviceNetworkLogic();

        if (_vpnDriverLogic != null)
        {
            await _vpnDriverLogic.DisposeAsync().ConfigureAwait(false);
        }

        _clientAppLogic?.Dispose();
        _controllerLoginApi.Dispose();

        await _sessionTelemetry.DisposeAsync();

        Log.Debug("Dispose finished");
    }

    /// <summary>
    /// Does nothing when already disconnected. Otherwise it flags the site status provider as
    /// suspended and syncs the sites logic to an empty site set marked as changed. It then runs one
    /// VPN driver pass and one client app pass immediately, because ProcessSubLogicAsync skips
    /// those sub-logics while suspended.
    /// </summary>
    public async Task SuspendAsync(bool byPolicy = false)
    {
        if (ConnectionStatus.IsDisconnected())
        {
            return;
        }

        if (_siteStatusProvider != null)
        {
            _siteStatusProvider.Suspended = true;
        }

        SessionDetailsHandler.Suspend(byPolicy);

        var currentTime = Time.GetTimeInSecondsSinceStart();
        if (_sitesLogic != null)
        {
            // An empty Sites set with changed=true is the desired state during suspension; the
            // normal tick would otherwise send the provider's sites.
            await _sitesLogic.SynchronizeSitesAsync(new Sites.Types.Sites(), true, currentTime).ConfigureAwait(false);
        }

        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);

        if (_clientAppLogic != null)
        {
            await _clientAppLogic.ProcessAsync().ConfigureAwait(false);
        }
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _sitesLogic?.ResetAllSitesDownTimeStamp();
    }

    /// <summary>
    /// Sets the status to Connecting and forces a device claim update even without a site status
    /// provider. The suspended flag and the site config refresh apply only when the provider
    /// exists.
    /// </summary>
    public void Resume()
    {
        _internalState.ConnectionStatus = ConnectionStatus.Connecting;

        _controllerLogic?.ForceDeviceClaimUpdate();
        SessionDetailsHandler.Resume();

        if (_siteStatusProvider == null)
        {
            return;
        }

        _siteStatusProvider.Suspended = false;
        _siteStatusProvider.UpdateSiteConfig();
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.OnPortalBannerShown();
    }

    /// <summary>
    /// Before login the consumable is parked in login data; once logged in it goes straight to the
    /// user action logic (see AddConsumableAsync).
    /// </summary>
    public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
    }

    public async Task AbortPendingUserActionsAsync(Type type)
    {
        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.RemoveRequestsAsync(type).ConfigureAwait(false);
        }
    }

    public ConnectedSitesStatus? GetConnectedSites()
    {
        return _sitesLogic?.GetConnectedSites();
    }

    /// <summary>
    /// Applies only while not disconnected, or while suspended. A missing auth data or a timeout of
    /// zero minutes or less disables both checks. Example: 15 minutes gives 900 seconds, so a user
    /// idle 901 seconds is signed out. The network check uses the same 900-second limit, and only
    /// when enabled.
    /// </summary>
    public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
    {
        if (!_internalState.ConnectionStatus.IsDisconnected() || IsSuspended)
        {
            var authData = _tokenProvider.AuthenticationData;
            if (authData is null || authData.InactivityTimeoutMinutes <= 0)
            {
                return;
            }

            // The minutes are converted to seconds so they can be compared with userSecondsIdle
            // and with the network idle seconds below.
            var idleTimeoutInSeconds = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;
            if (userSecondsIdle > idleTimeoutInSeconds)
            {
                Log.Info($"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
                await IdleTimeoutLogoutAsync(currentTime);
                return;
            }

            if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
            {
                return;
            }

            double networkSecondsIdle;
            // The last activity time is read under the lock to match the writers in
            // HandleNetworkIdleStatus and PrepareStateAsync.
            lock (_networkActivityLock)
            {
                networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
            }

            if (networkSecondsIdle > idleTimeoutInSeconds)
            {
                Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                         $"for {networkSecondsIdle:F0} seconds.");
                await IdleTimeoutLogoutAsync(currentTime);
            }
        }
    }

    /// <summary>
    /// Only records the options and queues DisconnectingState. The real transition and cleanup
    /// happen at the start of the next ProcessAsync.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage? errorMessage = null)
    {
        Log.Debug($"Logout request with '{removeCredentials}'");
        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        _queuedState = new DisconnectingState(this);
    }

    /// <summary>
    /// Returns true when the probe completes without throwing and without cancellation. It returns
    /// false when the probe failed but DNS answers, in which case the profile is stamped
    /// unavailable and the controller API cleaned up, or when cancellation was requested. It
    /// returns null when DNS also fails, meaning the cause looks local.
    /// </summary>
    public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(async () =>
            {
                if (_loginData.IdentityProvider.Name == null)
                {
                    Log.Warn("Login data has null identity provider name. Skipping.");
                    return;
                }

                // An uninitialized login API is probed by initializing it; otherwise fetching the
                // identity provider by name acts as the probe. Any exception counts as a failure.
                if (!_controllerLoginApi.IsControllerInitialized())
                {
                    await _controllerLoginApi.InitializeControllerAsync(_loginData.ControllerUrl, null,
                        _loginData.IdentityProvider.Name, null).ConfigureAwait(false);
                }
                else
                {
                    await _controllerApi.FetchIdentityProviderByNameAsync(_loginData.IdentityProvider.Name)
                        .ConfigureAwait(false);
                }
            }, cancellationToken);
        }
        catch (Exception)
        {
            if (!await _controllerLoginApi.IsDnsResponsive())
            {
                Log.Info("Looks like a local network problem, will not try other profiles yet.");
                return null;
            }

            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();

            return false;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Hooked to the controller logic. Returns true only for a fallback session whose setup logic
    /// wants a reconnect on token renewal; it then clears the group's unavailable marks and
    /// re-picks the profile.
    /// </summary>
    private bool HandleRefreshSelectedProfile()
    {
        if (_statusProvider.IsSessionFallback() == true && _statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
        {
            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            _statusProvider.SetupLogic.RefreshSelectedProfile();

            return true;
        }

        return false;
    }

    /// <summary>
    /// Enriches each site from the sites logic with its entitlement token. A site without a token
    /// gets a null description and a count of 0. The list is then handed to the session details
    /// handler.
    /// </summary>
    private void UpdateAvailableSites()
    {
        var sites = _sitesLogic?.GetSites();
        if (sites == null)
        {
            Log.Info("Sites logic sites list is null. Skipping.");
            return;
        }

        sites.ForEach(site =>
        {
            // hydrate site logic site with extra site information from the entitlement token
            var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
            site.Description = entitlementToken?.SiteInfo.Description;
            site.EntitlementCount = entitlementToken?.SiteEntitlements.TotalCount ?? 0;
        });

        SessionDetailsHandler.UpdateSites(sites);
    }

    /// <summary>
    /// Also serves as the controller logic's OnLogout handler. Unlike the public overload, it
    /// queues no state; it clears the tokens and unpauses the platform tools.
    /// </summary>
    private void Logout()
    {
        Log.Info("Logging out from gateways and cleaning up.");
        _tokenProvider.CleanUp();
        _platformTools.Pause = false;
        Log.Info("Logout done.");
    }

    /// <summary>
    /// Runs only when credentials are to be removed. Each null check skips just its own step with a
    /// warning, so the remaining steps still run.
    /// </summary>
    private async Task ClearLoginSettingsAsync()
    {
        Log.Info("Removing VPN certificate.");
        await _certificateProvider.RemoveClientCertificateAsync(_loginData.ControllerUrl).ConfigureAwait(false);

        Log.Info("Removing credentials.");
        if (_settingsManager.Profile == null)
        {
            Log.Warn("Settings manager profile is null. Cannot remove credentials.");
        }
        else
        {
            await _secureStorage.RemoveCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
        }

        Log.Info("Removing OIDC refresh token.");
        if (_loginData.IdentityProvider.Name == null)
        {
            Log.Warn("Identity provider name is null. Cannot remove credentials.");
        }
        else
        {
            await _secureStorage.RemoveOidcRefreshTokenAsync(_loginData.IdentityProvider.Name).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marking the entitlement tokens Expired, together with the forced device claim update, makes
    /// the new claims be sent.
    /// </summary>
    private void HandleDeviceClaimsNeedUpdate()
    {
        _controllerLogic?.ForceDeviceClaimUpdate();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    private async Task HandleNetworkSuspendAsync()
    {
        await SuspendAsync(true).ConfigureAwait(false);
    }

    private void HandleNetworkResume()
    {
        Resume();
    }

    /// <summary>
    /// An IP change marks the tokens only Expiring rather than Expired, and also resets the
    /// controller retry timer and the site down timestamps, so reconnect attempts start fresh.
    /// </summary>
    private void HandleIpAddressChange()
    {
        _controllerLogic?.ResetRetryTimer();
        _controllerLogic?.ForceDeviceClaimUpdate();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        ResetAllSitesDownTimeStamp();
    }

    /// <summary>
    /// Copies the update result into the app settings. Downloading and error are derived from the
    /// state enum, and the current state is pushed; no async work is done.
    /// </summary>
    private Task HandleUpdateStateChangedAsync(UpdateClientResult updateResult)
    {
        var updateData = _statusProvider.AppSettings.UpdateClientData;
        updateData.UpdateLink = updateResult.UpdateLink;
        updateData.IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware;
        updateData.IsDownloading = updateResult.State == UpdateClientState.Downloading;
        updateData.HasError = updateResult.State == UpdateClientState.Error;

        _statusProvider.SendCurrentState();

        return Task.CompletedTask;
    }

    /// <summary>
    /// With no user action logic, meaning before LoggedInState, consumables wait in login data.
    /// PrepareStateAsync hands them over and clears the list.
    /// </summary>
    private async Task AddConsumableAsync(IConsumable updateConsumable)
    {
        if (_userActionLifeCycleLogic == null)
        {
            _loginData.Consumables.Add(updateConsumable);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(updateConsumable);
        }
    }

    /// <summary>
    /// Only failed launches while logged in produce a notice; a failure before login is dropped.
    /// </summary>
    private async Task HandleAppShortcutLaunchedAsync(string uri, string source, bool succeeded)
    {
        if (!succeeded && _userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic
                .ConsumeAsync(new UnsupportedShortcutConsumable(source))
                .ConfigureAwait(false);
        }
    }

    private void HandleSessionDetailsUpdated()
    {
        _statusProvider.SendCurrentState();
    }

    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
    }

    /// <summary>
    /// The driver reports seconds since the last traffic. For example, 120 sets the last activity
    /// to now minus 120 seconds, which EvaluateIdleTimeoutAsync compares against the timeout.
    /// </summary>
    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
        }
    }

    /// <summary>
    /// Credentials are kept only when the identity provider supports remember-me and has it on. The
    /// sign-out carries a localized warning with code 0.
    /// </summary>
    private async Task IdleTimeoutLogoutAsync(Time currentTime)
    {
        var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
        Logout(removeCredentials: !rememberMe,
            new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle"), code: 0));
        if (IsSuspended)
        {
            // Log in after idle timeout while suspended,
            // Resume route sequence to be able to go to login state.
            await ProcessAsync(currentTime);
        }
    }

    /// <summary>
    /// Handles new entitlements in order. It applies profile settings (skipped for Web, Connector
    /// and Sso; always enforced for Headless). It then refreshes client settings, the help URL and
    /// the UI settings, updates site UUIDs, notifies the session details, applies policy toggles
    /// unless running as a service, and finally triggers a client update when a URL is present.
    /// </summary>
    private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
    {
        _deviceNetworkLogic?.ResetTimeout(null);

        if (_clientType is not ClientType.Web and not ClientType.Connector and not ClientType.Sso)
        {
            var configurationEnforced = authorizationData?.ProfileSettings?.Force is true ||
                                        _clientType == ClientType.Headless;
            await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(authorizationData?.ProfileSettings,
                    ConfiguringCollectiveIdentifier, configurationEnforced);
        }
        else if (authorizationData?.ProfileSettings is { ControlledByAdmin: true })
        {
            Log.Info("Client type doesn't support profile configuration. Disregarding.");
        }

        // These come from the token provider's current authorization data, not from the argument,
        // and each setter pushes the state.
        ClientSettings = _tokenProvider.AuthorizationData?.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData?.HelpUrl;
        _settingsManager.UiControllerSettings =
            UiControllerSettingsContract.FromControllerSettings(ClientSettings);

        var tokens = authorizationData?.Tokens;
        if (tokens != null && _sitesLogic != null)
        {
            _sitesLogic.UpdateSiteUuids(tokens);
        }

        // Notify subscribes with session details.
        await SessionDetailsHandler.OnNewEntitlementTokensAsync(authorizationData).ConfigureAwait(false);

        // Each Default toggle leaves the local setting alone; only explicit Enabled or Disabled
        // values override it.
        if (_clientSettings != null && !_settingsManager.IsService)
        {
            if (_clientSettings.KeepMeSignedIn == Disabled)
            {
                Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                if (_settingsManager.Profile == null)
                {
                    Log.Warn("Settings manager profile is null. Cannot remove credentials.");
                }
                else
                {
                    await _secureStorage.RemoveCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
                }
            }

            if (_clientSettings.SamlAutoSignIn != Toggle.Default)
            {
                _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Enabled);
            }

            if (_clientSettings.AutoStart != Toggle.Default)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Enabled);
            }
        }

        Log.Trace("Client auto-update URL '" + authorizationData?.ClientUpdateUrl + "'");
        // An absent or empty update URL ends the handler here, so no update is attempted.
        if (string.IsNullOrEmpty(authorizationData?.ClientUpdateUrl))
        {
            return;
        }

        if (_disposing)
        {
            Log.Debug("Skipping auto-update because disposing");
            return;
        }

        Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
        if (!await _versionUpdateLogic
                .TriggerVersionUpdateAsync(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate)
                .ConfigureAwait(false))
        {
            Log.Warn("Failed to trigger client version update.");
        }
    }

    public void HandleConnectionStatusChanged()
    {
        _statusProvider.SendCurrentState();
    }

    internal void CompleteSigninTelemetryForConnectionStatus(ConnectionStatus connectionStatus)
    {
        _sessionTelemetry.Signin.CompleteSigninForConnectionStatus(connectionStatus);
    }

    /// <summary>
    /// Shared handler for the login API, the sites logic and the controller logic. It fails over
    /// only inside a profile group, after at least one minute since the group's first
    /// unavailability, and only when DNS answers. Example: first unavailable 30 seconds ago gives
    /// 0.5, so it waits; 90 seconds gives 1.5, so it proceeds.
    /// </summary>
    private async Task<bool> HandleOnCollectiveFailoverTriggeredAsync()
    {
        if (!_statusProvider.IsProfileGroup)
        {
            return false;
        }

        Log.Info("Collective failover triggered.");
        // With no recorded unavailability the period is about zero, which is below the minimum, so
        // the first trigger only waits.
        var firstUnavailableAt = _statusProvider.GetFirstUnavailableAtInGroup() ?? DateTimeOffset.Now;
        var retryingPeriodInMinutes = (DateTimeOffset.Now - firstUnavailableAt).TotalMinutes;

        const int minimumRetryingPeriodInMinutes = 1;
        if (retryingPeriodInMinutes < minimumRetryingPeriodInMinutes)
        {
            Log.Warn("All profiles are unavailable. Waiting until next retry.");
            return false;
        }

        if (!await _controllerLoginApi.IsDnsResponsive().ConfigureAwait(false))
        {
            Log.Info("Looks like a local network problem, skipping failover.");
            return false;
        }

        // Stamping this profile and enabling auto-login before re-picking lets the next profile
        // sign in without user input.
        UnavailableAt = DateTimeOffset.UtcNow;
        _statusProvider.ShouldAutoLogin = true;
        _statusProvider.MarkCollectiveFailoverPending();
        _statusProvider.SetupLogic.RefreshSelectedProfile();

        return true;
    }

    /// <summary>
    /// The queued state is applied before the current state runs, so a Logout takes effect on the
    /// tick after it is called. An InvalidOperationException from the state is logged, and the
    /// controller and login logics are disposed, without being rethrown.
    /// </summary>
    public async Task ProcessAsync(Time currentTime)
    {
        await UpdateToQueuedStateAsync();
        try
        {
            await _internalState.ProcessAsync(currentTime);
        }
        catch (InvalidOperationException e)
        {
            Log.Warn("InvalidOperationException in Session Process: " + e.Message);
            if (_controllerLogic != null)
            {
                await _controllerLogic.DisposeAsync().ConfigureAwait(false);
            }

            if (_loginLogic != null)
            {
                await _loginLogic.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public bool IsLicenseExpiredErrorMessage()
    {
        // Looks at the first pending login action's error and compares its code with 402; false
        // when there is no action or no error.
        return _statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.ErrorMessage?.Code == 402;
    }

    public void ClearLoginErrorMessage()
    {
        _statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.RemoveErrorMessage();
    }

    /// <summary>
    /// Runs nothing unless the platform says to. Device network logic runs even while suspended;
    /// everything below the suspension check does not. The order is user actions, controller, VPN
    /// driver, sites, client apps, and finally the site list for the session details.
    /// </summary>
    internal async Task ProcessSubLogicAsync(Time currentTime)
    {
        if (!_platformTools.ShouldIBeRunning)
        {
            return;
        }

        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        if (IsSuspended)
        {
            return;
        }

        if (_userActionLifeCycleLogic != null)
        {
            await _userActionLifeCycleLogic.ProcessAsync().ConfigureAwait(false);
        }

        if (_controllerLogic != null)
        {
            await _controllerLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);

        // Process SiteLogic
        Sites.Types.Sites? desiredSites = null;
        // Desired sites are filled only when the provider reports a change. Without a provider
        // this gives false and null, and the sites logic gets that pair.
        var sitesChanged = _siteStatusProvider?.GetSitesOnChange(out desiredSites) ?? false;

        if (_sitesLogic != null)
        {
            await _sitesLogic.SynchronizeSitesAsync(desiredSites, sitesChanged, currentTime).ConfigureAwait(false);
        }

        if (_clientAppLogic != null)
        {
            await _clientAppLogic.ProcessAsync().ConfigureAwait(false);
        }

        UpdateAvailableSites();
    }

    /// <summary>
    /// An incompatible driver is only logged. A malfunction queues a logout that keeps credentials
    /// and shows the exception message with code 0.
    /// </summary>
    private async Task ProcessVpnDriverAsync(Time currentTime)
    {
        try
        {
            if (_vpnDriverLogic != null)
            {
                await _vpnDriverLogic.ProcessAsync(currentTime).ConfigureAwait(false);
            }
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
        }
        catch (VpnDriverMalfunctionException e)
        {
            Log.Error("Error in TUN driver. Error: " + e.Message);
            Logout(removeCredentials: false, new ErrorMessage(e.Message, code: 0));
        }
    }

    /// <summary>
    /// The logout reason and credential flag are passed to the login logic, and the reason is
    /// cleared after this first run whatever the result. On success it moves to LoggedInState and
    /// runs the device network, the VPN driver and a full sub-logic pass in the same tick, so the
    /// session starts working without waiting a tick.
    /// </summary>
    internal async Task ProcessLoggingInAsync(Time currentTime)
    {
        if (_loginLogic == null)
        {
            return;
        }

        var loginResult = await _loginLogic.ProcessAsync(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
        _logoutErrorMessage = null;
        if (!loginResult)
        {
            return;
        }

        Log.Debug("Login finished.");

        // Transition into LoggedIn state
        await UpdateInternalStateAsync(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

        if (_deviceNetworkLogic != null)
        {
            await _deviceNetworkLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        // Process special Session LogicComponents VPN driver
        await ProcessVpnDriverAsync(currentTime).ConfigureAwait(false);

        await ProcessSubLogicAsync(currentTime).ConfigureAwait(false);
    }

    /// <summary>
    /// Wipes the stored login material only when the logout asked for it, always clears the tokens,
    /// and carries the policy keep-me-signed-in value into the next login. It then returns to
    /// LoggingInState with auto-login off and the group's unavailable marks reset before re-picking
    /// the profile.
    /// </summary>
    internal async Task ProcessDisconnectingAsync()
    {
        Log.Info("Disconnecting.");

        if (_removeCredentialsOnLogout)
        {
            await ClearLoginSettingsAsync().ConfigureAwait(false);
            _platformTools.ClearCookies();
            await _statusProvider.AppSettings.Setup.ClearRememberMeAsync().ConfigureAwait(false);

            // A certificate identity provider also drops its certificate pin, so the next login
            // does not reuse it.
            if (Profile.IdentityProvider is CertificateIdentityProvider certIdp)
            {
                certIdp.SecureCertificate?.RemoveCertificatePin();
            }
        }

        Logout();

        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;
        await ActionCenter.CleanUpAsync().ConfigureAwait(false);
        SessionDetailsHandler.CleanUp();
        _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();

        await UpdateInternalStateAsync(new LoggingInState(this));
        _statusProvider.ShouldAutoLogin = false;
        _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        _statusProvider.SetupLogic.RefreshSelectedProfile();

        Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    /// <summary>
    /// Builds what a state needs. For LoggingInState that is a new login logic. For LoggedInState
    /// the site status provider is created first because most other sub-logics take it, then the
    /// network and VPN driver, then the user action logic that sites, client apps and controller
    /// depend on. The site config is refreshed once everything is wired.
    /// </summary>
    public async Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

        switch (internalState)
        {
            case LoggingInState:
                // Auto-login is passed as a delegate, so the login logic sees later changes to
                // ShouldAutoLogin.
                _loginLogic = _loginLogicFactory.Create(_loginData, 
                    () => _statusProvider.ShouldAutoLogin, _clientType == ClientType.Sso);
                break;
            case LoggedInState:
                _siteStatusProvider = await _connectedLogicFactory.CreateSiteStatusProviderAsync(_loginData).ConfigureAwait(false);
                _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                await _deviceNetworkLogic.InitializeAsync().ConfigureAwait(false);
                _deviceNetworkLogic.OnSuspendAsync += HandleNetworkSuspendAsync;
                _deviceNetworkLogic.OnResume += HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;
                _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
                // Restarting the network activity clock here keeps the idle check from counting
                // time spent before login.
                lock (_networkActivityLock)
                {
                    _lastNetworkActivity = DateTimeOffset.UtcNow;
                }

                _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);

                // Add user actions to action center
                await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables).ConfigureAwait(false);
                _loginData.Consumables.Clear();

                _sitesLogic = _connectedLogicFactory.CreateSitesLogic(
                    _tokenProvider, _userActionLifeCycleLogic, _siteStatusProvider);
                _sitesLogic.OnAllSitesUnavailableAsync += HandleOnCollectiveFailoverTriggeredAsync;

                // In case this is not the first entitlements from the gateway
                // it can happen that the entitlement tokens on disk has an old site UUID,
                // causing the login tokens to not work against the gateway.
                var tokens = _tokenProvider.AuthorizationData?.Tokens;
                if (tokens != null)
                {
                    _sitesLogic.UpdateSiteUuids(tokens);
                }

                _clientAppLogic = _connectedLogicFactory
                    .CreateClientAppLogic(_tokenProvider, _sitesLogic, _userActionLifeCycleLogic);
                // A missing entitlement list is replaced by an empty one, so the client app logic
                // always gets a collection.
                _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData?.SiteEntitlements ?? []);

                _controllerLogic = _connectedLogicFactory
                    .CreateControllerLogic(_loginData, _userActionLifeCycleLogic, _siteStatusProvider);
                _controllerLogic.OnLogout += Logout;
                _controllerLogic.OnCollectiveFailoverTriggeredAsync += HandleOnCollectiveFailoverTriggeredAsync;
                // These handlers are removed again when LoggedInState is discarded.
                _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;

                _siteStatusProvider.UpdateSiteConfig();
                break;
        }
    }

    /// <summary>
    /// For LoggedInState, inside the sign-out telemetry, only the controller and user action logics
    /// are unhooked, disposed and nulled, and the VPN driver loses its idle hook. The network
    /// logic, VPN driver, site status provider, sites and client apps stay until DisconnectingState
    /// is discarded.
    /// </summary>
    public async Task DiscardStateAsync(IInternalState internalState)
    {
        Log.Debug("Discard state '" + internalState.PrintClassName() + "'");

        switch (internalState)
        {
            case LoggingInState:
                // DiscardState happens after ProcessAsync and may start a new
                // login which means the current _loginLogic instance is not
                // the one DiscardStateAsync was called with.
                _loginLogic = null;
                break;
            case LoggedInState:
                await _sessionTelemetry.Signin.RunSignoutAsync(async () =>
                {
                    if (_controllerLogic != null)
                    {
                        _controllerLogic.OnLogout -= Logout;
                        _controllerLogic.OnCollectiveFailoverTriggeredAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                        _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;

                        await _controllerLogic.DisposeAsync().ConfigureAwait(false);
                    }

                    _controllerLogic = null;

                    if (_userActionLifeCycleLogic != null)
                    {
                        await _userActionLifeCycleLogic.DisposeAsync().ConfigureAwait(false);
                    }

                    _userActionLifeCycleLogic = null;

                    if (_vpnDriverLogic != null)
                    {
                        _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                    }
                }).ConfigureAwait(false);
                break;
            case DisconnectingState:
                ReleaseDeviceNetworkLogic();

                if (_vpnDriverLogic != null)
                {
                    await _vpnDriverLogic.DisposeAsync().ConfigureAwait(false);
                }

                _vpnDriverLogic = null;

                _siteStatusProvider?.Dispose();
                _siteStatusProvider = null;

                if (_sitesLogic != null)
                {
                    _sitesLogic.OnAllSitesUnavailableAsync -= HandleOnCollectiveFailoverTriggeredAsync;
                    await _sitesLogic.DisposeAsync().ConfigureAwait(false);
                }

                _sitesLogic = null;

                _clientAppLogic?.Dispose();
                _clientAppLogic = null;
                break;
        }
    }

    /// <summary>
    /// Unhooks the session handlers before disposing and always nulls the field. Used by
    /// DisposeAsync and by the Disconnecting teardown.
    /// </summary>
    private void ReleaseDeviceNetworkLogic()
    {
        if (_deviceNetworkLogic != null)
        {
            _deviceNetworkLogic.OnSuspendAsync -= HandleNetworkSuspendAsync;
            _deviceNetworkLogic.OnResume -= HandleNetworkResume;
            _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
            _deviceNetworkLogic.Dispose();
        }

        _deviceNetworkLogic = null;
    }

    /// <summary>
    /// Writes the entitlement contracts as indented JSON to entitlements.json in the given folder,
    /// replacing any earlier file, then adds the VPN driver's own info when a driver exists.
    /// </summary>
    public async Task LogExtraInfoAsync(string systemTempDir)
    {
        var entitlements = SessionDetailsHandler.GetEntitlementsContracts();
        var entitlementsJson = entitlements.ToJson(Serializer.IndentedJson);
        File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlementsJson);

        if (_vpnDriverLogic != null)
        {
            await _vpnDriverLogic.LogExtraInfoAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The queued state is cleared even if the current state refuses the transition, so a refused
    /// logout is not retried.
    /// </summary>
    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
        {
            return;
        }

        Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
        await UpdateInternalStateAsync(_queuedState);
        _queuedState = null;
    }

    /// <summary>
    /// The current state decides whether to accept the transition. Only on acceptance is the change
    /// logged with the new and previous state and the field replaced.
    /// </summary>
    private async Task UpdateInternalStateAsync(SessionLogicState newState)
    {
        if (!await _internalState.DoTransitionAsync(newState))
        {
            return;
        }

        Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
        _internalState = newState;
    }

    /// <summary>
    /// Return type of GetConnectedSites; the sites logic supplies the value, and it is null when
    /// there is no sites logic.
    /// </summary>
    public enum ConnectedSitesStatus
    {
        None,
        Partially,
        All
    }
}
