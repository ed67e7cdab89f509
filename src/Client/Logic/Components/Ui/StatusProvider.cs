/*
 * Sits between the UI and the client's session and setup logic. UI commands such as logout,
 * suspend, profile switch, settings toggles, wipe and update go to SetupLogic, the session
 * collection logic, the settings manager or secure storage, and events from those parts come back
 * out as this class's own events. Most paths end in SendCurrentState so listeners can re-read the
 * whole state. Per-session values are read through the current session, with fixed defaults when
 * there is none. The constructor wires setup, log, storage and session-collection events, the
 * SessionCollectionLogic setter wires that object's events, and each session change moves the
 * action-center and web-status subscriptions to the new session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui;

public class StatusProvider : IActionCenterConsumer
{
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ISystemInformationProvider _systemInformationProvider;
    public readonly AppSettings AppSettings;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    /// <summary>
    /// Set by ReloadWebProfiles when a reload signal arrives while a connection is not idle; Logout
    /// consumes it, clears it and then reloads the profiles.
    /// </summary>
    private bool _profilesNeedReload;
    private readonly SessionCollection _sessionCollection;
    /// <summary>
    /// Stays null until the SessionCollectionLogic setter is assigned, so every member that uses it
    /// null-checks it and becomes a no-op, null or false without it.
    /// </summary>
    private SessionCollectionLogic? _sessionCollectionLogic;

    public event SuspendOrResumeDelegate? OnSuspendOrResume;
    public event CleanUpStateDelegate? OnCleanUpState;
    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event SendStoredSettingsDelegate? OnSendStoredSettings;
    public event SendToastNotificationDelegate? OnSendToastNotification;
    public event SendUiNavigationDelegate? OnSendUiNavigation;
    public event SendOsNotificationDelegate? OnSendOsNotification;
    public event ShutdownDelegate? OnShutdown;
    public event ReadyDelegate? OnReady;
    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
    public event SamlLinkDelegate? OnSendSamlLink;
    public event WeblinkActivatedDelegate? OnSendWeblink;
    public event RemoteSessionActivatedDelegate? OnSendRemoteSession;
    public event LogoutDelegate? OnLogout;
    public event System.Action? OnWebStatusUpdated;

    public SetupLogic SetupLogic { get; }

    public SessionCollectionLogic? SessionCollectionLogic
    {
        private get => _sessionCollectionLogic;
        // Assigning a non-null instance subscribes this provider's handlers to its events;
        // assigning null only clears the field.
        set
        {
            _sessionCollectionLogic = value;
            if (_sessionCollectionLogic != null)
            {
                _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
                // The chosen profile id is written to the settings manager as soon as the session
                // collection reports the selection.
                _sessionCollectionLogic.OnProfileSelected += profileId => _settingsManager.Profile = profileId;
                _sessionCollectionLogic.OnSendToastNotification += SendToastNotification;
                _sessionCollectionLogic.OnSendUiNavigation += SendUiNavigation;
                _sessionCollectionLogic.OnSendOsNotification += SendOsNotification;
            }
        }
    }

    /// <summary>
    /// Returns null rather than false when no session collection logic is assigned, so callers can
    /// tell "unknown" from "not fallback".
    /// </summary>
    public bool? IsSessionFallback()
        => _sessionCollectionLogic?.IsFallbackSession();

    public DateTimeOffset? GetFirstUnavailableAtInGroup()
        => _sessionCollectionLogic?.GetFirstUnavailableAtInGroup();

    /// <summary>
    /// Resolved through the SessionCollection rather than _sessionCollectionLogic, so it works even
    /// before the setter has been assigned.
    /// </summary>
    private ISessionLogic? CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;
    public IActionCenter? ActionCenter => CurrentSessionLogic?.ActionCenter;

    private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();
    /// <summary>
    /// Falls back to a private empty store when there is no session or action center, so callers
    /// never receive null.
    /// </summary>
    public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

    public void ManuallyTriggeredFallback()
    {
        if (_sessionCollectionLogic == null) return;

        _sessionCollectionLogic.IsManuallyTriggeredFallback = true;
    }

    private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();
    /// <summary>
    /// Same fallback pattern: without a session a default settings instance is returned instead of
    /// null.
    /// </summary>
    public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;
    public string? HelpUrl => CurrentSessionLogic?.HelpUrl;

    public bool ShouldAutoLogin { get; set; }

    /// <summary>
    /// True only when a session exists, it has a profile, and that profile's Grouping is non-null.
    /// </summary>
    public bool IsProfileGroup => CurrentSessionLogic?.Profile?.Grouping != null;

    private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();
    public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

    /// <summary>
    /// Reports Idle when no session exists; ReloadWebProfiles relies on this to reload immediately
    /// in that case.
    /// </summary>
    public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;

    public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

    public string? CurrentCollective => CurrentSessionLogic?.Profile?.CaFingerprint;

    #region AutoUpdate

    public bool HasPendingVersionUpdate => _versionUpdateLogic.HasPendingVersionUpdate();

    #endregion

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settingsManager.ProfilesControlledByAdminCollectives;
        set => _settingsManager.ProfilesControlledByAdminCollectives = value;
    }

    public StatusProvider(
        SetupLogic setupLogic,
        LogPackageHandler logPackageHandler,
        ISettingsManager settingsManager,
        ISecureStorage secureStorage,
        ISystemInformationProvider systemInformationProvider,
        IVersionUpdateLogic versionUpdateLogic,
        AppSettings appSettings,
        SessionCollection sessionCollection)
    {
        SetupLogic = setupLogic;
        _versionUpdateLogic = versionUpdateLogic;
        // Any setup change pushes a full state update to listeners.
        SetupLogic.OnSetupUpdated += SendCurrentState;

        _logPackageHandler = logPackageHandler;
        // When a log package is saved, HandleSaveLogsAsync adds the current session's extra info
        // and supplies the shortcut store.
        _logPackageHandler.OnSaveLogsAsync += HandleSaveLogsAsync;

        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        // A storage reload is treated as a request to reload web profiles, possibly deferred until
        // logout.
        _secureStorage.OnReload += ReloadWebProfiles;
        _systemInformationProvider = systemInformationProvider;
        AppSettings = appSettings;

        _sessionCollection = sessionCollection;
        // Session changes re-target the action-center and web-status subscriptions; profile-switch
        // start is recorded in AppSettings.
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
        _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
    }

    public List<IAction> GetPendingConsumerActions()
    {
        // Returns a new empty list when there is no action center, never null.
        if (ActionCenter != null) return ActionCenter.GetPendingConsumerActions();

        return new List<IAction>();
    }

    public IUserAction? GetUserActionFromId(string id)
    {
        return ActionCenter?.GetUserActionFromId(id);
    }

    public void HandleIsClientUpdatingState(bool isUpdating)
    {
        // The flag is set before the state is sent so listeners see the new value.
        AppSettings.UpdateClientData.IsClientUpdating = isUpdating;
        SendCurrentState();
    }

    #region ProviderJsArguments

    private void HandleOnStartProfileSwitch()
    {
        // Timestamp uses local time converted to an offset.
        AppSettings.LastProfileSwitch = new SwitchingProfileInformation
        {
            SwitchingStatus = ProfileSwitching.Switching,
            Timestamp = new DateTimeOffset(DateTime.Now)
        };

        SendCurrentState();
    }

    private void HandleOnFinishProfileSwitch()
    {
        // Only a Switching record moves to Done; a finish with no prior start, or a second finish,
        // leaves LastProfileSwitch unchanged. No state is sent here.
        if (AppSettings.LastProfileSwitch != null && AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation
            {
                SwitchingStatus = ProfileSwitching.Done,
                Timestamp = new DateTimeOffset(DateTime.Now)
            };
        }
    }

    private void HandleSessionChanging(ISessionLogic? sessionLogic)
    {
        // Detaches from whatever session CurrentSessionLogic resolves to before attaching to the
        // one passed in, so a handler is never attached twice to the same action center.
        if (ActionCenter != null)
        {
            ActionCenter.OnPendingConsumerActionsUpdatedAsync -= NotifyOnPendingConsumerActionsUpdatedAsync;
            ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
            ActionCenter.OnSendRemoteSession -= NotifyOnSendRemoteSession;
            ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
            ActionCenter.OnSendCurrentState -= SendCurrentState;
        }

        // The property falls back to a default handler, so this binds a non-null value even
        // without a session.
        if (SessionDetailsHandler is { } sessionDetailsHandler)
            sessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;

        // With no session, all handlers stay detached and no web-status update is raised.
        if (sessionLogic == null)
        {
            Log.Info("No session currently in use");
            return;
        }

        if (sessionLogic.SessionDetailsHandler is { } sessionDetailsHandlerNew)
            sessionDetailsHandlerNew.OnWebStatusUpdated += NotifyOnWebStatusUpdated;

        // Raised once right away so listeners refresh web status for the new session without
        // waiting for its first event.
        OnWebStatusUpdated?.Invoke();
        Log.Debug("Session has been updated");

        sessionLogic.ActionCenter.OnPendingConsumerActionsUpdatedAsync += NotifyOnPendingConsumerActionsUpdatedAsync;
        sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
        sessionLogic.ActionCenter.OnSendRemoteSession += NotifyOnSendRemoteSession;
        sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
        sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }
    #endregion

    public void CleanState()
    {
        Log.Debug("Clean state");
        OnCleanUpState?.Invoke();
    }

    public void Logout(bool clearCredentials)
    {
        Log.Debug("Logging out");

        _sessionCollectionLogic?.Logout(clearCredentials, null);

        // Completes a reload that ReloadWebProfiles deferred because a connection was active; the
        // flag is cleared first so it runs once.
        if (_profilesNeedReload)
        {
            _profilesNeedReload = false;
            SetupLogic.ReloadProfilesForWebAsync();
        }
    }

    public async Task SuspendAsync()
    {
        Log.Debug("Suspending");
        // Awaits a completed task when no logic is assigned; the suspend/resume notification fires
        // either way.
        await (SessionCollectionLogic?.SuspendAsync() ?? Task.CompletedTask);
        NotifyOnSuspendOrResume();
    }

    public void Resume()
    {
        Log.Debug("Resuming");
        SessionCollectionLogic?.Resume();
        NotifyOnSuspendOrResume();
    }

    public void Shutdown()
    {
        Log.Debug("Shutting down");
        OnShutdown?.Invoke();
    }

    public void SwitchProfile(string id)
    {
        if (id == null)
        {
            Log.Info("SwitchProfile called with null ID; ignoring.");
            return;
        }
        Log.Debug($"Switch profile {id}");
        // The returned task isn't awaited, so this returns before the profile has been set.
        SetupLogic.SetProfileAsync(id);
    }

    public void AbortProfileSelection()
    {
        _sessionCollectionLogic?.AbortProfileSelection();
    }

    /// <summary>
    /// False when no session collection logic is assigned.
    /// </summary>
    public bool ProfileSelectionOngoing => _sessionCollectionLogic is { ProfileSelectionOngoing: true };

    public void MarkCollectiveFailoverPending()
    {
        _sessionCollectionLogic?.MarkFailoverPending();
    }

    public bool CollectiveFailoverJustCompleted => _sessionCollectionLogic?.FailoverJustCompleted ?? false;

    public void ClearCollectiveFailoverJustCompleted()
    {
        _sessionCollectionLogic?.ClearFailoverJustCompleted();
    }

    /// <summary>
    /// Receives a signal asking to reload the web profiles.
    /// </summary>
    public void ReloadWebProfiles()
    {
        Log.Info("Signal received for reloading web profiles.");

        // Reloads immediately only when no connection is active; otherwise the reload waits for
        // Logout.
        if (ConnectionStatus == ConnectionStatus.Idle)
            SetupLogic.ReloadProfilesForWebAsync();
        else
        {
            // mark it to allow to reload it at log out
            _profilesNeedReload = true;
        }
    }

    public void ClearProfiles()
    {
        foreach (var profile in _sessionCollection.Profiles)
        {
            // Each removal task is started without being awaited.
            SetupLogic.RemoveProfileAsync(profile);
        }
    }
    #region Configuration

    public async Task WipeDataAsync()
    {
        Log.Debug("Wiping data");
        // Secure storage is wiped first, then the settings manager.
        await _secureStorage.WipeAsync().ConfigureAwait(false);
        _settingsManager.Wipe();
    }

    public async Task ReadyAsync(ReadyParams readyParams)
    {
        try
        {
            // The parameters are serialized only when debug logging is on, which skips that work
            // otherwise.
            if (Log.IsDebugEnabled)
                Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams, null)}'");

            Log.Trace("Received ready");

            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
            {
                Log.Info("Received storage blob from the UI.");
                // After the blob is restored, AutoSaml and NoIntroMessage are copied from the
                // settings manager into AppSettings so the in-memory values match the restored
                // storage.
                await _secureStorage.SaveFromBlobAsync(readyParams.StoredSettingsBlob).ConfigureAwait(false);
                
                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                if (AppSettings.NoIntroMessage)
                {
                    // With the intro message disabled, the current session's portal banner counts
                    // as already shown.
                    SessionDetailsHandler?.SessionDetails.PortalBannerShown = true;
                }
            }

            // OnReady and the state update run before ShouldAutoLogin is assigned, so their
            // handlers still see the previous value.
            OnReady?.Invoke();
            SendCurrentState();

            ShouldAutoLogin = readyParams.AutoLogin;
        }
        catch (Exception x)
        {
            // Logged and rethrown unchanged, so callers still observe the failure.
            Log.Exception(x);
            throw;
        }
    }

    public void SetAutoStart(bool autoStart)
    {
        // Each setter writes AppSettings first, then UpdateSettings persists the value and sends
        // state.
        AppSettings.AutoStart = autoStart;
        UpdateSettings(AppSettings);
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        UpdateSettings(AppSettings);
    }

    public void SetPinCaching(bool pinCaching)
    {
        AppSettings.PinCaching = pinCaching;
        UpdateSettings(AppSettings);
    }

    public void SetLocale(string locale)
    {
        if (locale == null)
        {
            Log.Info("SetLocale called with null locale; ignoring.");
            return;
        }

        Log.Info($"Setting locale to {locale}.");

        I18NHelper.SetLanguageFromLocale(locale);
    }

    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        UpdateSettings(AppSettings);
    }

    public void SetSystemInformation(string locale, string os, string version, string? deviceId, [AllowNull] object browser, [AllowNull] string host)
    {
        // The version is only logged and is not passed to SetWebInformation; the host is stored in
        // AppSettings instead.
        Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");

        _systemInformationProvider.SetWebInformation(locale,
                                                     os,
                                                     deviceId,
                                                     browser);
        AppSettings.BrowserHost = host;
    }

    #endregion

    public Task<string?> SaveLogsAsync()
    {
        return _logPackageHandler.SaveLogsAsync();
    }

    public void PortalIntroductionShown()
    {
        SessionCollectionLogic?.PortalBannerShown();
    }

    public void SendStoredSettings(string? secureStorageBlob)
    {
        OnSendStoredSettings?.Invoke(secureStorageBlob);
    }

    public void SendToastNotification(bool success, ToastNotificationType notificationType)
    {
        OnSendToastNotification?.Invoke(success, notificationType);
    }

    public void SendUiNavigation(UiNavigationType navigationType)
    {
        OnSendUiNavigation?.Invoke(navigationType);
    }

    public void SendOsNotification(OsNotificationType notificationType)
    {
        OnSendOsNotification?.Invoke(notificationType);
    }

    #region Private Methods

    /// <summary>
    /// When running as a service, this returns before persisting, removing any pin or sending
    /// state, so only AppSettings holds the new values.
    /// </summary>
    private void UpdateSettings(AppSettings settings)
    {
        Log.Trace("[NotifyOnSettingsUpdated]");
        if (_settingsManager.IsService)
            return;

        _settingsManager.AutoStart = settings.AutoStart;
        _settingsManager.AutoSaml = settings.AutoSaml;
        _settingsManager.PinCaching = settings.PinCaching;
        _settingsManager.NoIntroMessage = settings.NoIntroMessage;

        // Turning pin caching off removes the selected profile's certificate pin, but only when
        // its identity provider is a CertificateIdentityProvider that has a SecureCertificate.
        if (!settings.PinCaching)
        {
            (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateIdentityProvider)?.SecureCertificate?.RemoveCertificatePin();
        }

        SendCurrentState();
    }

    #endregion

    #region IActionCenterConsumer
    private void NotifyOnSuspendOrResume()
    {
        Log.Trace("[NotifyOnSuspendOrResume]");
        OnSuspendOrResume?.Invoke();
        SendCurrentState();
    }

    #region AutoUpdate

    /// <summary>
    /// Marks the client as updating and sends state before awaiting the update. Success clears the
    /// error and leaves IsClientUpdating true; failure records the message and clears the flag.
    /// State is sent again either way.
    /// </summary>
    public async Task<(bool success, ErrorMessage? errorMessage)> StartUpdatingAsync()
    {
        AppSettings.UpdateClientData.IsClientUpdating = true;
        SendCurrentState();

        (bool success, ErrorMessage? errorMessage) = await _versionUpdateLogic.StartUpdatingAsync();

        if (success)
        {
            AppSettings.UpdateClientData.HasError = false;
            AppSettings.UpdateClientData.ErrorMessage = null;
        }
        else
        {
            AppSettings.UpdateClientData.HasError = true;
            AppSettings.UpdateClientData.ErrorMessage = errorMessage?.Message;
            AppSettings.UpdateClientData.IsClientUpdating = false;
        }

        SendCurrentState();

        return (success, errorMessage);
    }

    #endregion

    public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract? profileSettings, ConfiguringCollectiveIdentifier? configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        Log.Trace($"[NotifyOnProfileConfigurationReceived]");
        // A null configuration or a null collective identifier returns early, without sending
        // state.
        if (profileSettings == null)
        {
            Log.Debug($"Empty profile configuration received. Disregarding.");
            return;
        }

        if (configuringCollectiveIdentifier == null)
        {
            Log.Warn("Not possible to configure profiles without collective identifier.");
            return;
        }

        // Applying profiles directly also requests auto-login before the configuration is handled.
        if (applyProfilesDirectly)
        {
            ShouldAutoLogin = true;
        }

        // When handling returns true, a user action is queued whose callback applies the
        // configurations from disk; when false, any pending such action is removed.
        if (await SetupLogic.HandleProfileConfigurationAsync(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly).ConfigureAwait(false))
        {
            if (SessionCollectionLogic != null)
            {
                await (SessionCollectionLogic.AddProfileConfigurationUserActionAsync(async () =>
                {
                    await SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
                }));
            }
        }
        else
        {
            // Remove notifications if there are any
            if (SessionCollectionLogic != null)
            {
                await SessionCollectionLogic.RemoveProfileConfigurationUserActionAsync().ConfigureAwait(false);
            }
        }

        SendCurrentState();
    }

    private async Task NotifyOnPendingConsumerActionsUpdatedAsync()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
        // All async subscribers are awaited before the state update is sent.
        await AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync).ConfigureAwait(false);
        SendCurrentState();
    }

    private void NotifyOnSendSamlLink(string url, Guid? instance)
    {
        Log.Trace("[NotifyOnSendSamlLink]");
        // With no instance id, only the first subscriber is called, through DynamicInvoke with a
        // null instance; with an id, every subscriber receives the call.
        if (instance == null)
        {
            OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
            return;
        }
        OnSendSamlLink?.Invoke(url, instance);
    }

    private void NotifyOnWebStatusUpdated()
    {
        Log.Trace("[NotifyOnWebStatusUpdated]");
        OnWebStatusUpdated?.Invoke();
    }

    private void NotifyOnSendWeblink(string url)
    {
        Log.Trace("[NotifyOnSendWeblink]");
        OnSendWeblink?.Invoke(url);
    }

    private void NotifyOnSendRemoteSession(RemoteSessionLaunchInfo info, Guid? instance)
    {
        Log.Trace("[NotifyOnSendRemoteSession]");
        OnSendRemoteSession?.Invoke(info, instance);
    }

    /// <summary>
    /// Writes extra session info only when a session exists, then returns the shortcut store, which
    /// is the default store when there is no session.
    /// </summary>
    private async Task<AppShortcutStore> HandleSaveLogsAsync(string systemTempDir)
    {
        if(CurrentSessionLogic != null)
            await CurrentSessionLogic.LogExtraInfoAsync(systemTempDir).ConfigureAwait(false);
        return this.AppShortcutStore;
    }

    #endregion

}
