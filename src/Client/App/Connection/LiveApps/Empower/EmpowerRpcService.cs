/*
 * Exposes the operations a UI client invokes remotely, turning each call into work for the client
 * core. Most methods log the call, wrap their arguments in a contract object, wrap that contract
 * in an operation-specific logic object, and await
 * EmpowerIncomingContractLogic.ContractResponseAsync. Whatever object that returns goes back to
 * the caller unchanged. A smaller group bypasses the contract path and calls StatusProvider
 * (inherited from the handshake base) or the lifecycle methods of the contract logic directly.
 * Three values are fixed at construction and shared by every call: the contract logic, a web flag,
 * and a live-app instance id. The web flag lets NotAllowedOnWeb reject desktop-only operations
 * before any work is done.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower {
    /// <summary>
    /// Inherits StatusProvider from EmpowerRpcServiceHandshake through the base constructor call.
    /// Every public method here is an entry point that a client invokes remotely, so renaming one
    /// or changing its parameters changes what callers must send.
    /// </summary>
    public class EmpowerRpcService : EmpowerRpcServiceHandshake {
        /// <summary>
        /// This is the single dispatcher behind almost every method; only the StatusProvider-backed
        /// calls (ready, saving logs, banner and intro flags, web profile reload) go elsewhere.
        /// </summary>
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        /// <summary>
        /// This flag is the only input NotAllowedOnWeb checks. It is independent of
        /// StatusProvider.AppSettings.ClientType, which readyAsync consults instead.
        /// </summary>
        private readonly bool _isWeb;
        /// <summary>
        /// Copied into the SAML login, external user switch, and app-triggered contracts, so the
        /// contract logic receives the instance identity alongside the request.
        /// </summary>
        private readonly Guid _liveAppInstance;

        /// <summary>
        /// No argument is null-checked here. A null contract logic therefore only shows up as a
        /// NullReferenceException on the first method that dispatches through it.
        /// </summary>
        public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb, Guid liveAppInstance) : base(statusProvider) {
            _incomingContractLogic = incomingContractLogic;
            _isWeb = isWeb;
            _liveAppInstance = liveAppInstance;
        }

        /// <summary>
        /// Two steps run strictly in order. The ready step must finish before the login error is
        /// cleared, and the clearing result is discarded because the method returns a plain Task.
        /// </summary>
        public async Task readyAsync(bool autoLogin = true, string storedSettingsBlob = null) {
            // Passes the autoLogin flag (default true) and the optional stored settings blob,
            // which may be null, straight to StatusProvider.ReadyAsync.
            await StatusProvider.ReadyAsync(new ReadyParams {
                AutoLogin = autoLogin,
                StoredSettingsBlob = storedSettingsBlob
            }).ConfigureAwait(false);

            // The branch keys off the client type in the app settings, not the _isWeb constructor
            // flag. On web it performs the same contract call as removeLoginErrorAsync, but throws
            // away the response.
            if (StatusProvider.AppSettings.ClientType == ClientType.Web) {
                await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
            }
        }

        public async Task<object> setProfileAsync(string profile) {
            Log.Debug("setProfile to '" + profile + "'");
            // The type argument of ContractResponseAsync matches the contract type held by the
            // logic object. The awaited object is returned unchanged, so the logic class alone
            // decides what the caller receives. No web restriction applies here.
            return await _incomingContractLogic.ContractResponseAsync<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
        }

        public async Task<object> removeProfileAsync(string profile) {
            Log.Debug("removeProfile '" + profile + "'");
            // The guard runs after the debug log but before any contract is built. On web, the
            // call is therefore logged, then rejected with no profile change attempted.
            NotAllowedOnWeb("removeProfileAsync");
            // Reuses SetProfileContract as the payload; RemoveProfileContractLogic rather than the
            // contract type decides that this is a removal.
            return await _incomingContractLogic.ContractResponseAsync<SetProfileContract>(new RemoveProfileContractLogic(new SetProfileContract { Profile = profile })).ConfigureAwait(false);
        }

        public async Task<object> setAutoStartAsync(bool autoStart) {
            Log.Debug($"SetAutoStart to '{autoStart}'");
            // Desktop-only: a web caller gets the RemoteInvocationException from NotAllowedOnWeb
            // instead of a response.
            NotAllowedOnWeb("setAutoStartAsync");
            return await _incomingContractLogic.ContractResponseAsync<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract { AutoStart = autoStart })).ConfigureAwait(false);
        }

        public async Task<object> setAutoSamlAsync(bool autoSaml) {
            Log.Debug($"SetAutoSaml to '{autoSaml}'");
            // Unlike auto-start and PIN caching, this setting has no web guard, so web clients may
            // change it.
            return await _incomingContractLogic.ContractResponseAsync<SetAutoSamlContract>(new SetAutoSamlContractLogic(new SetAutoSamlContract { AutoSaml = autoSaml })).ConfigureAwait(false);
        }

        public async Task<object> setPinCachingAsync(bool pinCaching) {
            Log.Debug($"SetPinCaching to '{pinCaching}'");
            NotAllowedOnWeb("setPinCachingAsync");
            return await _incomingContractLogic.ContractResponseAsync<SetPinCachingContract>(new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = pinCaching })).ConfigureAwait(false);
        }

        public async Task<object> verifyUserApprovalAsync(string a = null) {
            Log.Debug("VerifyUserApproval");
            // The contract is created empty; the call carries no data beyond its own arrival.
            return await _incomingContractLogic.ContractResponseAsync<VerifyUserApprovalContract>(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract())).ConfigureAwait(false);
        }

        public async Task<object> setProvidedUrlAsync(string url) {
            Log.Debug("SetProvidedUrl with '" + url + "'");
            NotAllowedOnWeb("setProvidedUrlAsync");
            // Uses SetMimeUrlContractLogic, the same logic as setMimeUrlAsync, but leaves
            // AutoLogin at the contract's default instead of setting it.
            return await _incomingContractLogic.ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
        }

        public async Task<object> validateUrlAsync(string url) {
            Log.Debug("ValidateUrl with '" + url + "'");
            NotAllowedOnWeb("validateUrlAsync");
            // Same UrlContract payload as the set methods; only ValidateUrlContractLogic
            // distinguishes validation from setting.
            return await _incomingContractLogic.ContractResponseAsync<UrlContract>(new ValidateUrlContractLogic(new UrlContract { Url = url })).ConfigureAwait(false);
        }

        public async Task<object> setMimeUrlAsync(string url, bool autoLogin) {
            Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
            NotAllowedOnWeb("setMimeUrlAsync");
            // The only URL method that forwards an explicit AutoLogin value along with the URL.
            return await _incomingContractLogic.ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url, AutoLogin = autoLogin })).ConfigureAwait(false);
        }

        public async Task<object> setLocaleAsync(string locale) {
            // Like the profile and SAML settings, this is allowed on web, since no guard is
            // called.
            Log.Debug("setLocale to '" + locale + "'");
            return await _incomingContractLogic.ContractResponseAsync<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract { Locale = locale })).ConfigureAwait(false);
        }

        public async Task<object> loginCredentialsAsync(string username, string password, bool rememberMe = false, bool useStoredCredentials = false) {
            // Only the username is logged. The password goes solely into the contract.
            Log.Debug("LoginCredentials with username '" + username + "'");
            // The logic receives the crypto key from the app settings alongside the contract, read
            // at call time rather than at construction. All four credential fields are passed
            // through as given, with rememberMe and useStoredCredentials defaulting to false.
            return await _incomingContractLogic.ContractResponseAsync<LoginCredentialsContract>(new LoginCredentialsContractLogic(new LoginCredentialsContract {
                Username = username, Password = password, RememberMe = rememberMe, UseStoredCredentials = useStoredCredentials
            }, StatusProvider.AppSettings.CryptoKey)).ConfigureAwait(false);
        }

        public async Task<object> loginSamlAsync(string a = null) {
            Log.Debug("LoginSaml");
            // Only the live-app instance is set; SwitchUser keeps the contract default, which is
            // what separates this from switchUserExternalAsync.
            return await _incomingContractLogic.ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract {
                LiveAppInstance = _liveAppInstance
            })).ConfigureAwait(false);
        }

        public async Task<object> switchUserExternalAsync(string a = null) {
            Log.Debug("SwitchUserExternal");
            // Same logic class and contract as loginSamlAsync, differing only by SwitchUser =
            // true.
            return await _incomingContractLogic.ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract {
                SwitchUser = true,
                LiveAppInstance = _liveAppInstance
            })).ConfigureAwait(false);
        }

        public async Task<object> loginCertificateAsync(string thumbprint) {
            Log.Debug("LoginCertificate");
            // The thumbprint is not logged, only the fact of the call.
            return await _incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificateContractLogic(new LoginCertificateContract {
                Thumbprint = thumbprint
            })).ConfigureAwait(false);
        }

        public async Task<object> loginCertificatePinAsync(string pin) {
            Log.Debug("LoginCertificatePin");
            // Shares LoginCertificatePinContractLogic with loginCertificatePinCancelAsync; here
            // Pin is set and CancelPin stays at its default.
            return await _incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract {
                Pin = pin
            })).ConfigureAwait(false);
        }

        public async Task<object> loginCertificatePinCancelAsync(string a = null) {
            Log.Debug("LoginCertificatePinCancel");
            // Same logic as the PIN submission, but with CancelPin = true and no PIN, so the logic
            // must branch on that flag.
            return await _incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract {
                CancelPin = true
            })).ConfigureAwait(false);
        }

        public async Task<object> loginCertificateRefreshAsync(string a = null) {
            Log.Debug("loginCertificateRefresh");
            // Uses a separate refresh logic class, yet still sets Refresh = true on the shared
            // certificate contract.
            return await _incomingContractLogic.ContractResponseAsync<LoginCertificateContract>(new LoginCertificateRefreshContractLogic(new LoginCertificateContract {
                Refresh = true
            })).ConfigureAwait(false);
        }

        public async Task<object> loginMfaCodeAsync(string pin) {
            Log.Debug("LoginMfaCode");
            // The PIN is not logged; only the call itself is recorded.
            return await _incomingContractLogic.ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(new LoginMfaCodeContract {
                Pin = pin
            })).ConfigureAwait(false);
        }

        public async Task<object> loginMfaFido2Async(string a = null) {
            Log.Debug("LoginMfaFido2");
            // No payload; the EmptyContract only satisfies the generic ContractResponseAsync
            // signature.
            return await _incomingContractLogic.ContractResponseAsync<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract())).ConfigureAwait(false);
        }

        public async Task<object> loginMfaFido2PinAsync(string pin) {
            Log.Debug("LoginMFaFido2Pin");
            // Reuses LoginMfaCodeContract to carry the FIDO2 PIN, with a FIDO2-specific logic
            // class.
            return await _incomingContractLogic.ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract {
                Pin = pin
            })).ConfigureAwait(false);
        }
        
        public async Task<object> loginMfaPushAsync(string a = null) {
            Log.Debug("LoginMfaPush");
            // Starts push MFA with an empty contract; the awaited result is whatever
            // LoginMfaPushContractLogic produces.
            return await _incomingContractLogic.ContractResponseAsync<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract())).ConfigureAwait(false);
        }        

        public async Task<object> removeLoginErrorAsync(string a = null) {
            Log.Debug("removeLoginError");
            // Same contract call that readyAsync makes for web clients, but here the result is
            // returned to the caller.
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract())).ConfigureAwait(false);
        }        

        public async Task<object> abortProfileSelectionAsync(string a = null) {
            Log.Debug("AbortProfileSelection");
            return await _incomingContractLogic.ContractResponseAsync<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract())).ConfigureAwait(false);
        }

        public async Task<object> cancelAutoLoginAsync(string a = null) {
            Log.Debug("CancelAutoLogin");
            return await _incomingContractLogic.ContractResponseAsync<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
        }

        public async Task<object> cancelLoginAsync(string a = null) {
            Log.Debug("CancelLogin");
            return await _incomingContractLogic.ContractResponseAsync<EmptyContract>(new CancelLoginContractLogic(new EmptyContract())).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Synchronous and unguarded: it returns as soon as Logout returns, and it is callable from
        /// web.
        /// </summary>
        public void logout(string a = null) {
            Log.Debug("Logout");
            _incomingContractLogic.Logout();
        }

        /// <summary>
        /// Desktop-only, and unlike resume and quit it awaits the suspension before the RPC call
        /// completes.
        /// </summary>
        public async Task suspendAsync(string a = null) {
            Log.Debug("Suspend");
            NotAllowedOnWeb("suspendAsync");
            await _incomingContractLogic.SuspendAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronous and desktop-only; the web guard throws before Resume is reached.
        /// </summary>
        public void resume(string a = null) {
            Log.Debug("Resume");
            NotAllowedOnWeb("resume");
            _incomingContractLogic.Resume();
        }

        public void quit(string a = null) {
            // Logged at Info level, unlike the other calls, which log at Debug. On web the
            // sequence is this Info line, then the guard's warning, then the exception, so
            // Shutdown is never called.
            Log.Info("Quit request received from UI.");
            NotAllowedOnWeb("quit");
            _incomingContractLogic.Shutdown();
        }

        public async Task<object> respondMotdAsync(string id) {
            Log.Debug("respondMotd with id: " + id);
            // Each respond method below carries the id of the item being answered into its
            // contract, so the logic can match the reply to its original prompt.
            return await _incomingContractLogic.ContractResponseAsync<MessageOfTheDayContract>(new RespondMotdContractLogic(new MessageOfTheDayContract {Id = id})).ConfigureAwait(false);
        }

        public async Task<object> respondUnsupportedShortcutAsync(string id) {
            Log.Debug("respondUnsupportedShortcut with id: " + id);
            // RespondGenericContract with only an id set is the payload shared by most single-id
            // responses; the logic class alone selects the behaviour.
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract {Id = id})).ConfigureAwait(false);
        }

        public async Task<object> activateUserActionAsync(string id) {
            Log.Debug("activateUserAction with id: " + id);
            // Activation and deactivation share UserActionContract and differ only in the logic
            // class.
            return await _incomingContractLogic.ContractResponseAsync<UserActionContract>(new ActivateActionContractLogic(new UserActionContract{Id = id})).ConfigureAwait(false);
        }

        public async Task<object> deactivateUserActionAsync(string id) {
            Log.Debug("deactivateUserAction with id: " + id);
            return await _incomingContractLogic.ContractResponseAsync<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract{Id = id})).ConfigureAwait(false);
        }

        public async Task<object> respondMessageAsync(string id) {
            Log.Debug("RespondMessage with id: " + id);
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract {Id = id})).ConfigureAwait(false);
        }

        public async Task<object> respondReasonAsync(string id, string reason) {
            Log.Debug("RespondReason with id:" + id + " and reason: " + reason);
            // Both the id and the free-text reason are logged at Debug level before dispatch.
            return await _incomingContractLogic.ContractResponseAsync<RespondReasonContract>(new RespondReasonContractLogic(new RespondReasonContract {Id = id, Reason = reason})).ConfigureAwait(false);
        }

        public async Task<object> respondRenewCredentialsAsync(string id, string password) {
            // The password is kept out of the log line; only the id is written.
            Log.Debug("RespondRenewCredentials with id: " + id);
            return await _incomingContractLogic.ContractResponseAsync<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract {
                Id = id, Password = password
            })).ConfigureAwait(false);
        }

        public async Task<object> respondRenewCertificateAsync(string id) {
            Log.Debug("RespondRenewCertificate with id: " + id);
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract {Id = id})).ConfigureAwait(false);
        }

        public async Task<object> respondRenewCertificatePinAsync(string id, string pin) {
            Log.Debug("RespondRenewCertificatePin with id: " + id);
            // Certificate renewal with a PIN uses its own contract type holding both id and PIN,
            // separate from the PIN-less renewal above.
            return await _incomingContractLogic.ContractResponseAsync<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract {
                Id = id, Pin = pin
            })).ConfigureAwait(false);
        }

        public async Task<object> respondRenewExternalAsync(string id) {
            Log.Debug("RespondRenewExternal with id: " + id);
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondRenewExternalContractLogic(new RespondGenericContract {Id = id})).ConfigureAwait(false);
        }
        
        public async Task<object> respondMfaCodeAsync(string id, string pin) {
            Log.Debug("RespondMfaCode with id: " + id);
            // The MFA code is not logged; it travels only in RespondMfaContract.
            return await _incomingContractLogic.ContractResponseAsync<RespondMfaContract>(new RespondMfaContractLogic(new RespondMfaContract {Id = id, Pin = pin})).ConfigureAwait(false);
        }

        public async Task<object> respondMfaFido2Async(string id) {
            Log.Debug("RespondMfaFido2 with id: " + id);
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondMfaFido2ContractLogic(new RespondGenericContract{Id = id})).ConfigureAwait(false);
        }

        public async Task<object> respondMfaFido2PinAsync(string id, string pin) {
            Log.Debug("RespondMfaFido2Pin with id: " + id);
            // Shares RespondMfaContract with respondMfaCodeAsync; the FIDO2 PIN logic class
            // decides how the PIN is used.
            return await _incomingContractLogic.ContractResponseAsync<RespondMfaContract>(new RespondMfaFido2PinContractLogic(new RespondMfaContract {Id = id, Pin = pin})).ConfigureAwait(false);
        }
        
        public async Task<object> respondMfaPushAsync(string id) {
            Log.Debug("RespondMfaPush with id: " + id);
            // The push response carries its id in a UserActionContract rather than the generic
            // response contract.
            return await _incomingContractLogic.ContractResponseAsync<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract {Id = id})).ConfigureAwait(false);
        }

        public async Task<object> respondEnterPasswordAsync(string id, string password) {
            Log.Debug("respondEnterPassword with id: " + id);
            // As with credential renewal, only the id is logged and the password travels only in
            // the contract.
            return await _incomingContractLogic.ContractResponseAsync<RespondCredentialsContract>(new RespondEnterPasswordContractLogic(new RespondCredentialsContract {
                Id = id, Password = password
            })).ConfigureAwait(false);
        }

        public async Task<object> respondEnterPasswordCertificateAsync(string id) {
            Log.Debug("respondEnterPasswordCertificate with id: " + id);
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract {Id = id})).ConfigureAwait(false);
        }

        /// <summary>
        /// Overloads the single-id method by argument count. Called with (id), it uses the non-PIN
        /// logic and RespondGenericContract; called with (id, pin), it uses the PIN logic and
        /// RespondCertificatePinContract.
        /// </summary>
        public async Task<object> respondEnterPasswordCertificateAsync(string id, string pin) {
            Log.Debug("respondEnterPasswordCertificate with id: " + id);
            return await _incomingContractLogic.ContractResponseAsync<RespondCertificatePinContract>(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract {
                Id = id, Pin = pin
            })).ConfigureAwait(false);
        }

        public async Task<object> respondEnterPasswordExternalAsync(string id) {
            Log.Debug("respondEnterPasswordExternal with id:" + id);
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract {Id = id})).ConfigureAwait(false);
        }

        public async Task<object> respondReconnectFallbackProfileAsync() {
            Log.Debug("respondReconnectFallbackProfile");
            // Takes no arguments, so the contract is sent with no id.
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondReconnectFallbackProfileContractLogic(new RespondGenericContract())).ConfigureAwait(false);
        }

        public async Task<object> respondCancelReconnectFallbackProfileAsync() {
            Log.Debug("respondCancelReconnectFallbackProfile");
            // The counterpart to the reconnect response, differing only in the cancel logic class.
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondReconnectFallbackProfileCancelContractLogic(new RespondGenericContract())).ConfigureAwait(false);
        }

        public async Task<object> respondClientUpdateAsync(string a = null) {
            Log.Debug("respondClientUpdate");
            return await _incomingContractLogic.ContractResponseAsync<EmptyContract>(new RespondClientUpdateContractLogic(new EmptyContract())).ConfigureAwait(false);
        }

        public async Task<object> respondProfileConfigurationUpdateAsync(string id) {
            Log.Debug("respondProfileConfigurationUpdate");
            // The id is passed to the contract but not written to the log, unlike most other
            // id-based responses.
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract {Id = id})).ConfigureAwait(false);
        }

        public async Task<object> triggerUserActionBackAsync(string id) {
            Log.Debug("respondUserActionBack");
            // The log text names a respond action even though the method is a trigger; grep for
            // this string when tracing log output.
            return await _incomingContractLogic.ContractResponseAsync<RespondGenericContract>(new RespondUserActionBackContractLogic(new RespondGenericContract {Id = id})).ConfigureAwait(false);
        }

        public async Task<object> appTriggeredAsync(string id) {
            Log.Debug("appTriggered with id: " + id);
            // Besides the app id, the contract carries this service's live-app instance, like the
            // SAML contracts.
            return await _incomingContractLogic.ContractResponseAsync<AppTriggeredContract>(new AppTriggeredContractLogic(new AppTriggeredContract(){Id = id, LiveAppInstance = _liveAppInstance})).ConfigureAwait(false);
        }

        public async Task<object> appCancelledAsync(string id = null) {
            Log.Debug("respondAppCancelled with id: " + id);
            // The id defaults to null, so a call with no argument sends an AppCancelledContract
            // whose Id is null.
            return await _incomingContractLogic.ContractResponseAsync<AppCancelledContract>(new AppCancelledContractLogic(new AppCancelledContract{Id = id})).ConfigureAwait(false);
        }

        public async Task<string> saveLogs(string a = null) {
            Log.Debug("saveLogs");
            // Bypasses the contract logic and returns StatusProvider's string result directly to
            // the caller.
            return await StatusProvider.SaveLogsAsync().ConfigureAwait(false);
        }

        public async Task<object> getEntitlementsAsync(string a = null) {
            Log.Debug("getEntitlements");
            // Requests entitlements with an empty contract; the returned object comes entirely
            // from GetEntitlementsContractLogic.
            return await _incomingContractLogic.ContractResponseAsync<EmptyContract>(new GetEntitlementsContractLogic(new EmptyContract())).ConfigureAwait(false);
        }
        
        public async Task<object> systemInformationAsync(string locale, string os, string deviceId, BrowserInformation browser, string host) {
            // Locale, OS, and device id are logged, but browser and host are only forwarded in the
            // contract.
            Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
            return await _incomingContractLogic.ContractResponseAsync<SetSystemInformationContract>(new SetSystemInformationContractLogic(new SetSystemInformationContract {
                Locale = locale, Os = os, DeviceId = deviceId, Browser = browser, Host = host
            })).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Should be called when the UI has shown the portal introduction banner.
        /// </summary>
        public void portalBannerShown() {
            // Delegates straight to StatusProvider; no contract logic and no return value.
            Log.Debug("Portal introduction banner has been shown");
            StatusProvider.PortalIntroductionShown();
        }
        /// <summary>
        /// Should be called when no messages are shown at login.
        /// </summary>
        public void setNoIntroMessage() {
            Log.Debug("setNoIntroMessage received");
            // Always passes true; nothing in this class passes false.
            StatusProvider.SetNoIntroMessage(true);
        }
        /// <summary>
        /// Client testing debug function only.
        /// </summary>
        public void reloadWebProfiles() {
            // Logs at Warn level on every call, so each use is visible in the logs.
            Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
            StatusProvider.ReloadWebProfiles();
        }

        /// <summary>
        /// Gate for desktop-only operations, called before any work. When _isWeb is false it
        /// returns at once. When it is true it logs a warning and throws the StreamJsonRpc
        /// RemoteInvocationException with message "Not allowed", code -10, and an inner exception
        /// naming the rejected API. The rest of the calling method never runs.
        /// </summary>
        private void NotAllowedOnWeb(string apiName) {
            if (!_isWeb) {
                return;
            }
            Log.Warn("Web Client attempted an API that is not allowed.");
            throw new RemoteInvocationException("Not allowed", -10, new Exception("Web Client attempted to invoke '" + apiName + "'"));
        }
    }
}
