/*
 * Wraps a controller client (`ControllerCoreApi`) that makes the network calls, and keeps the
 * client-side state around them. Before each call it reads the current claims token from the token
 * provider, and afterwards it writes new claims, authentication and authorization data back.
 * Authentication paths (`UpdateClaimsTokenAsync`, `ValidateOnBoardingOtpAsync`) end in
 * `HandlePostAuthenticationAsync`, which stores any new on-boarding cookie in secure storage and
 * starts a device-claims update. Several calls catch a certificate failure caused by the CA, move
 * to the next stored CA certificate through `MigrateNextCaCertificateAsync`, and retry once. The
 * on-demand claims and script checksums from the last device-claims run are kept, so that
 * scheduled updates can repeat them.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Shared.Client.Logic.Exceptions;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Passes itself to the certificate provider as the fetcher when a VPN certificate is
    /// retrieved, so that provider can call back into the signing and CA methods at the end of the
    /// class.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly ControllerCoreApi _coreApi;
        /// <summary>
        /// Null until `RunDeviceClaimsUpdateAsync` first runs; the scheduled update then uses empty
        /// lists instead.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        /// <summary>
        /// Set together with `_onDemandClaims` and kept until replaced; `CleanUp` does not reset
        /// either list.
        /// </summary>
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        public ControllerApi(
            ISecureStorage secureStorage,
            ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler,
            OverrideSrcIpProvider overrideSrcIpProvider,
            int connectionTimeout)
        {
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _setup = setup;
            _deviceClaimsHandler = deviceClaimsHandler;
            // This instance creates its own core client, and every network call in the class goes
            // through it.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        /// <summary>
        /// Reflects the core client, which `ValidateOtpAsync` and `ValidateEnterPasswordAsync`
        /// check before sending anything.
        /// </summary>
        public bool IsInitialized => _coreApi.IsInitialized;

        /// <summary>
        /// Raised only by `UpdateEntitlementTokensAsync`, when authorization returns no tokens but
        /// admin-controlled forced profile settings.
        /// </summary>
        public event Func<ProfileSettingsContract, Task> OnForceProfileSettingsAsync;

        /// <summary>
        /// Clears the core client before the device claims handler; the cached claim lists and the
        /// token provider are left as they are.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection() => _coreApi.ResetConnection();

        public Task InitializeAsync(ControllerUrl controllerUrl, string caCertificate) =>
            _coreApi.InitializeAsync(controllerUrl, caCertificate);

        /// <summary>
        /// Unlike `InitializeAsync`, the CA certificate comes from the certificate provider, so
        /// after a migration the migrated certificate is used.
        /// </summary>
        public Task ReinitializeAsync(ControllerUrl controllerUrl, int apiVersion) =>
            _coreApi.ReinitializeFetcherAsync(controllerUrl, apiVersion, _certificateProvider.CaCertificate);

        public Task<ProviderNameObject> FetchIdentityProviderByNameAsync(string name) =>
            _coreApi.GetIdentityProviderByNameAsync(name);

        public Task<ProviderNameObject> FetchIdentityProviderByIdAsync(Guid id) => _coreApi.GetIdentityProviderByIdAsync(id);

        /// <summary>
        /// Records the inputs before starting, so that a later scheduled update repeats the same
        /// claims and checksums.
        /// </summary>
        public async Task RunDeviceClaimsUpdateAsync(
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunctionAsync);
        }

        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug($"Starting a scheduled device claim update");

            // Any list that was never set is replaced by an empty one, so the handler always
            // receives non-null lists.
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(
                _onDemandClaims ?? new List<OnDemandClaimContract>(),
                _deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(),
                scriptsToDownload =>
                {
                    // The claims token is read when the handler asks for the download, not when
                    // the update starts, so a token refreshed in between is used.
                    return _coreApi.DownloadScriptsAsync(_tokenProvider.ClaimsToken, scriptsToDownload);
                });
        }

        /// <summary>
        /// Authenticates with the given identity provider. It looks up an on-boarding cookie for
        /// the key derived from the CA, provider and device, requests a claims token, and then
        /// hands the response to `HandlePostAuthenticationAsync`.
        /// </summary>
        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            string caCertificate = _certificateProvider.CaCertificate;
            // The key may be null; the cookie lookup is then skipped, and
            // `HandlePostAuthenticationAsync` tries to derive a key from the username instead.
            string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                caCertificate, provider, _systemInformationProvider.DeviceInfo);
            string onBoardingCookie = null;

            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");

                onBoardingCookie = await _secureStorage.FetchOnBoardingCookieAsync(onBoardingKey).ConfigureAwait(false);

                // An empty stored value is turned into null, so the core client only ever sees a
                // real cookie or null.
                if (String.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info($"No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
            }

            AuthenticationData authenticationData =
                await _coreApi.GetClaimsTokenAsync(provider, _systemInformationProvider.DeviceInfo,
                        _tokenProvider.ClaimsToken, onBoardingCookie)
                    .ConfigureAwait(false);

            // A missing response becomes the generic internal error shown to the user.
            if (authenticationData == null)
                throw new ErrorMessageException(DisplayMessages.InternalError);

            PostAuthenticationResponse postAuthenticationResponse = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);

            // The provider's token is discarded only after post-authentication handling returns;
            // if that throws, the token stays.
            provider.DiscardToken(false);

            return postAuthenticationResponse;
        }

        /// <summary>
        /// Asks for entitlements with the current claims token and device claims token.
        /// Authorization data is kept only when at least one token arrives. With no tokens, forced
        /// admin-controlled profile settings are still passed on through
        /// `OnForceProfileSettingsAsync`. In both cases, a returned claims token replaces the
        /// stored one.
        /// </summary>
        public async Task<AuthorizationData> UpdateEntitlementTokensAsync()
        {
            Log.Info("Retrieving entitlement tokens.");

            AuthorizationData authorizationData = await _coreApi.AuthorizeAsync(_tokenProvider.ClaimsToken,
                    _deviceClaimsHandler.DeviceClaimsToken)
                .ConfigureAwait(false);

            // Matches only a non-null response whose Tokens list is non-null and has a count above
            // zero.
            if (authorizationData is { Tokens.Count: > 0 })
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");

                // A sorted set removes duplicate policy names across sites and logs them in order;
                // for example, policies B, A and B from two sites log as "A, B".
                SortedSet<string> policyNames = new SortedSet<string>();

                foreach (SiteEntitlements siteEntitlements in authorizationData.SiteEntitlements)
                {
                    if (siteEntitlements == null)
                    {
                        Log.Info("Site info is null. Skipping.");
                        continue;
                    }

                    // Sites that are present but have no entitlements are skipped, so they add no
                    // policy names and no site log line.
                    if (siteEntitlements.TotalCount == 0)
                    {
                        Log.Info("Site info has no entitlements. Skipping.");
                        continue;
                    }

                    Log.Info(siteEntitlements.ToEntitlementLogString());

                    // Policy names from both regular and brokered entitlements of the site are
                    // merged into the set.
                    policyNames.UnionWith(siteEntitlements.Entitlements
                        .SelectMany(entitlement => entitlement.PolicyNames)
                        .Concat(siteEntitlements.BrokeredEntitlements.SelectMany(entitlement => entitlement.PolicyNames))
                        .ToHashSet());
                }

                Log.Info($"Policies: {string.Join(", ", policyNames)}");

                // Ringfence rules, the proxy auto-config URL, the DNS suffix, client and profile
                // settings and the help URL are only logged here; they reach the rest of the
                // client through the stored authorization data.
                List<RingfenceRuleContract> ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules is { Count: > 0 })
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                string proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
                {
                    // The persist flag only changes the wording of the log line.
                    string persistInfo = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                             $" It will {persistInfo} persist.");
                }

                string trustedNetworkCheckDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheckDnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");

                if (authorizationData.ProfileSettings != null)
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");

                // Stored only in this branch, so a response without tokens leaves the previous
                // authorization data in place.
                _tokenProvider.AuthorizationData = authorizationData;
            }
            else if (authorizationData?.ProfileSettings is
                     {
                         ControlledByAdmin: true,
                         Force: true
                     })
            {
                // The task is discarded, so this method returns without waiting for the handlers
                // or seeing their exceptions.
                Log.Info($"Received profile configuration with authorization failure, usually triggered by " +
                         $"a Stop Policy: {authorizationData.ProfileSettings}");

                // Raised off the business loop: the handler waits for the setup queue that loop drains.
                _ = Task.Run(() => AsyncEvent.InvokeAsync(OnForceProfileSettingsAsync, authorizationData.ProfileSettings));
            }

            // This runs on every branch: a response without entitlements can still replace the
            // claims token, while a null response changes nothing.
            if (authorizationData?.ClaimsToken != null)
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;

            return authorizationData;
        }

        /// <summary>
        /// When no cookie key was derived from the identity provider, a key is derived from the
        /// username in the new claims token. Any new cookie is stored, any password warning is
        /// copied into the response, and the authentication data is saved before the device-claims
        /// update starts.
        /// </summary>
        private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData, string onBoardingKey)
        {
            // Both derivations can give null; the new cookie is then not stored.
            onBoardingKey ??= ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                _certificateProvider.CaCertificate, authenticationData.ClaimsToken?.Info?.Username,
                _systemInformationProvider.DeviceInfo);

            PostAuthenticationResponse postAuthenticationResponse = new PostAuthenticationResponse();

            // A cookie is stored only when the controller sent one and a key exists.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                await _secureStorage.StoreOnBoardingCookieAsync(onBoardingKey, authenticationData.OnBoardingCookie)
                    .ConfigureAwait(false);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                postAuthenticationResponse.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken?.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            // Saved before the device-claims update, so if that update throws, the new
            // authentication data stays in the token provider and no response is returned.
            _tokenProvider.AuthenticationData = authenticationData;

            // Unlike the scheduled update, the download uses the claims token from this response,
            // not the one in the token provider.
            await RunDeviceClaimsUpdateAsync(
                authenticationData.OnDemandClaims ?? new List<OnDemandClaimContract>(),
                authenticationData.DeviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(),
                scriptsToDownload => _coreApi.DownloadScriptsAsync(authenticationData.ClaimsToken,
                    scriptsToDownload));

            return postAuthenticationResponse;
        }

        /// <summary>
        /// Refreshes the claims token, with one retry after a CA migration.
        /// </summary>
        public async Task<ClaimsToken> RefreshClaimsTokenAsync()
        {
            try
            {
                return await _coreApi.RefreshClaimsTokenAsync(_tokenProvider.ClaimsToken).ConfigureAwait(false);
            }
            catch (CertificateInvalidException ex)
            {
                // The original exception is rethrown unless it was caused by the CA and a
                // migration succeeded. `throw;` keeps its stack trace, and a failure on the retry
                // propagates without another attempt.
                if (!(ex.InvalidCa && await MigrateNextCaCertificateAsync().ConfigureAwait(false)))
                    throw;

                return await _coreApi.RefreshClaimsTokenAsync(_tokenProvider.ClaimsToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Without a distinguished name in the claims token, the token is marked expired and false
        /// is returned, with no network call.
        /// </summary>
        public async Task<bool> UpdateVpnCertificateAsync()
        {
            Log.Info("Retrieving VPN certificate.");

            string distinguishedName = _tokenProvider.ClaimsToken?.Info?.DistinguishedName;

            if (string.IsNullOrEmpty(distinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!await RetrieveVpnCertificateAsync().ConfigureAwait(false))
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }
            return true;
        }

        private async Task<bool> RetrieveVpnCertificateAsync()
        {
            string distinguishedName = _tokenProvider.ClaimsToken?.Info?.DistinguishedName;
            // The storage name combines the controller URL and the distinguished name, so each
            // controller and user pair gets its own stored certificate.
            string certificateKey = ControllerCertificate.CreateCertificateStorageName(
                _coreApi.ControllerUrl, distinguishedName);

            // Passes this instance as the fetcher, so the provider can request signing or CA
            // certificates through the methods below.
            return await _certificateProvider.RetrieveVpnCertificateAsync(
                this, _secureStorage, certificateKey).ConfigureAwait(false);
        }

        /// <summary>
        /// Steps run in this order: fetch the next CA for the host from secure storage,
        /// reinitialize the core client with it, migrate the profile fingerprints, migrate storage
        /// prefixes, and only then replace the provider's CA. The profile and prefix steps read the
        /// old CA from the provider, so assigning the new CA earlier would make old and new values
        /// equal.
        /// </summary>
        public async Task<bool> MigrateNextCaCertificateAsync()
        {
            ControllerUrl controllerUrl = _coreApi.ControllerUrl;
            string host = controllerUrl?.Url?.Host;
            if (controllerUrl == null || host == null)
            {
                Log.Info("Cannot migrate next CA certificate: controller URL or host is null.");
                return false;
            }

            Log.Info($"SSL certificate of controller '{host}' was not accepted." +
                     $" Trying the next CA certificate stored in the system.");

            string nextCaCertificate = await _secureStorage.FetchNextCaCertificateAsync(host)
                .ConfigureAwait(false);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                // With no next certificate, no forced certificate update is recorded.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info($"No next CA certificate found.");
                return false;
            }

            // From this point the core client uses the next certificate, even if the method
            // returns false further down.
            await _coreApi.InitializeAsync(controllerUrl, nextCaCertificate).ConfigureAwait(false);

            Log.Info("Next CA certificate is in use. Migrating storage.");

            await MigrateProfilesCaFingerprintsAsync(nextCaCertificate).ConfigureAwait(false);

            // Without a current CA there is no old prefix to migrate from, so storage and the
            // provider are left unchanged.
            if (_certificateProvider.CaCertificate == null)
            {
                Log.Info($"No CA certificate from provider.");
                return false;
            }

            string oldOnBoardingPrefix =
                ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            string nextOnBoardingPrefix =
                ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            // Storage entries filed under the old CA's on-boarding prefix are moved to the next
            // CA's prefix for this host.
            await _secureStorage.MigrateNextCaCertificateAsync(host, oldOnBoardingPrefix, nextOnBoardingPrefix)
                .ConfigureAwait(false);

            _certificateProvider.CaCertificate = nextCaCertificate;
            // Records that the VPN certificate must be updated after the CA change.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return true;
        }

        /// <summary>
        /// Returns (true, seed) only for a non-null seed. A null seed, or a failed connection or
        /// HTTP request, gives (false, null) after logging; other exceptions propagate. A password
        /// is sent only when the provider is a `CredentialProvider`.
        /// </summary>
        public async Task<(bool success, IOtpSeed seed)> InitializeOtpSeedAsync(IdentityProvider identityProvider,
            Guid providerId)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            IOtpSeed seed = null;
            try
            {
                seed = await _coreApi.InitializeOtpSeedAsync(_tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials?.Password).ConfigureAwait(false);
                if (seed != null)
                    return (true, seed);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {ex.Message}");
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected." +
                          $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
            }

            return (false, seed);
        }

        public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");
            try
            {
                // Not awaited with `ConfigureAwait(false)`, unlike the retry below.
                return await _coreApi.InitializeOnBoardingOtpSeedAsync(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException ex)
            {
                // An exception thrown from this catch block, including one from the retry, is not
                // handled by the IOException and HttpException clauses below and reaches the
                // caller unchanged.
                if (!(ex.InvalidCa && await MigrateNextCaCertificateAsync().ConfigureAwait(false)))
                    throw;

                return await _coreApi.InitializeOnBoardingOtpSeedAsync(provider, _systemInformationProvider.DeviceInfo)
                    .ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                // Connection failures surface their own message, while HTTP rejections map to the
                // generic internal error.
                Log.Error($"Connection to controller during on-boarding OTP seed initialization has failed." +
                          $" Reason: {ex.Message}");

                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Sends the on-boarding OTP, retrying once after a CA migration. A null result means the
        /// user canceled after the controller accepted the OTP. On success the authentication data
        /// goes through the same post-authentication handling as `UpdateClaimsTokenAsync`.
        /// </summary>
        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(
            IdentityProvider identityProvider,
            IOtpSeed seed,
            string otp,
            Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            // For a push OTP that asks for the password, a `CredentialProvider` password replaces
            // the OTP; for any other provider the given OTP is kept.
            if ((seed as PushOtp)?.SendPassword == true)
                if (identityProvider is CredentialProvider credentialProvider)
                    otp = credentialProvider.Credentials?.Password;

            string state = RadiusChallenge.OnBoardingState(seed);

            try
            {
                AuthenticationData authenticationData;
                try
                {
                    // Seeds without a timeout send 0.
                    authenticationData = await _coreApi.OnBoardWithOtpAsync(identityProvider,
                        _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0).ConfigureAwait(false);
                }
                catch (CertificateInvalidException ex)
                {
                    // HTTP failures from either attempt fall through to the outer catch, because
                    // exceptions leaving this inner catch are handled by the enclosing try.
                    if (!(ex.InvalidCa && await MigrateNextCaCertificateAsync().ConfigureAwait(false)))
                        throw;

                    authenticationData = await _coreApi.OnBoardWithOtpAsync(identityProvider,
                        _tokenProvider.ClaimsToken, _systemInformationProvider.DeviceInfo, otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0).ConfigureAwait(false);
                }

                string onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                    _certificateProvider.CaCertificate, identityProvider, _systemInformationProvider.DeviceInfo);

                // Cancellation is checked only after the controller answered. With a key, the
                // returned cookie is stored (null if there was no response) and null is returned.
                // Without a key, processing continues as if not canceled.
                if (isCanceled.Invoke() && onBoardingKey != null)
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the" +
                             " authentication response but storing the on-boarding cookie.");
                    
                    await _secureStorage.StoreOnBoardingCookieAsync(
                        onBoardingKey, authenticationData?.OnBoardingCookie).ConfigureAwait(false);

                    return null;
                }

                if (authenticationData == null)
                    throw new ErrorMessageException(DisplayMessages.InternalError);

                Log.Info("Successfully on-boarded with OTP.");
                var response = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);
                identityProvider.DiscardToken(false);
                return response;
            }
            catch (HttpException ex) when (ex is not HttpPreconditionFailedException)
            {
                // `HttpPreconditionFailedException` is excluded by the filter and reaches the
                // caller unchanged.
                string message = null;
                if (ex.StatusCode == 401)
                {
                    // A 401 body with failure type "Login" means the initial authentication has
                    // expired, so the token is dropped and the caller must log in again.
                    var error = Serializer.ToObject<Contracts.Error.AuthenticationErrorContract>(ex.Body);
                    if (error?.FailureType == "Login")
                    {
                        Log.Info($"On-boarding OTP authentication has failed because the initial authentication has expired.");
                        identityProvider.DiscardToken(false);
                        throw new OnBoardingLoginException();
                    }

                    message = error?.Message;
                }

                // For a RADIUS challenge, a 401 or 500 asks the caller to restart the challenge,
                // carrying the controller's message from a 401 body.
                if (seed is RadiusChallenge && ex.StatusCode is 401 or 500)
                    throw new RadiusReinitializeException(ex, message);
                
                Log.Warn($"Request to controller during on-boarding OTP authentication has been rejected."
                         + $" Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                
                // Status codes that do not mean invalid input are rethrown as the original
                // HttpException. Invalid input becomes an OTP error message chosen by the seed
                // kind: push, FIDO2 or plain.
                if (!HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode))
                    throw;
                
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, true), message);
            }
        }

        /// <summary>
        /// Exchanges an OTP for a new claims token, which replaces the stored token unless the user
        /// canceled meanwhile. Failures are turned into `ErrorMessageException` or
        /// `RadiusReinitializeException`.
        /// </summary>
        public async Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!_coreApi.IsInitialized)
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);

            // When the password is to be sent, a credential provider supplies it; any other
            // provider sends the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials?.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                ClaimsToken claimsToken = await _coreApi.GetOtpAuthenticationClaimsTokenAsync(_tokenProvider.ClaimsToken, info).ConfigureAwait(false);
                // A token received after cancellation is dropped and the stored token stays
                // unchanged.
                if (isCanceled.Invoke())
                {
                    Log.Info(
                        $"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                    return;
                }

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                }
                else
                {
                    // A null token becomes the generic internal error.
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {ex.Message}");
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                string message = null;
                if (ex.StatusCode == 401)
                {
                    var errorContract = Serializer.ToObject<Contracts.Error.RestErrorContract>(ex.Body);
                    message = errorContract?.Message;
                }
                
                // A non-null State marks a RADIUS challenge; a 401 or 500 there asks the caller to
                // restart it.
                if (!(info.State is null) && ex.StatusCode is 401 or 500)
                    throw new RadiusReinitializeException(ex, message);

                Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                // Unlike the on-boarding path, every other HTTP failure is mapped to an OTP
                // message, with the invalid-input flag choosing its wording.
                bool isInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode);
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isInvalidInput), message);
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn($"Claims token update failed: {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Reports most failures in the returned pair instead of throwing. Only
        /// `HttpSeeOtherException` and exceptions outside the caught types reach the caller.
        /// </summary>
        public async Task<(bool result, ErrorMessage errorMessage)> ValidateEnterPasswordAsync(EnterPasswordInfo info)
        {
            Log.Info($"Sending Password to controller. {info}]");

            ErrorMessage errorMessage = null;
            
            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return (false, errorMessage);
            }

            try
            {
                ClaimsToken claimsToken = await _coreApi.GetEnterPasswordClaimsTokenAsync(_tokenProvider.ClaimsToken, info).ConfigureAwait(false);

                if (claimsToken != null)
                {
                    Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties?.ClaimSuffix}.");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return (true, errorMessage);
                }

                // A null token falls through to return false with the internal error.
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpSeeOtherException)
            {
                // The browser answers it: the caller sends the user to the identity provider.
                throw;
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {ex.StatusCode}) {ex.Message}");

                string description = DisplayMessages.InternalError;
                // For invalid input, the message follows what was sent: a SAML token first, then
                // signed data, then the password. A request with both a SAML token and signed data
                // reports `SamlFailed`.
                if (HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                        description = DisplayMessages.SamlFailed;
                    else if (info.SignedData != null)
                        description = DisplayMessages.CertificateFailed;
                    else
                        description = DisplayMessages.InvalidPassword;
                }

                errorMessage = new ErrorMessage(description);
            }
            catch (IOException ex)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {ex.Message}");
                // The connection error text is shown to the user as it is.
                errorMessage = new ErrorMessage(ex.Message);
            }
            catch (InvalidClaimsTokenException ex)
            {
                Log.Warn($"Claims token update failed: {ex.Message}");
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return (false, errorMessage);
        }

        /// <summary>
        /// The zip is deleted in `finally`, so it is removed whether the upload succeeds or throws.
        /// </summary>
        public async Task UploadLogsAsync(string id, string hostname, string zipPath)
        {
            try
            {
                await _coreApi.UploadLogsAsync(_tokenProvider.ClaimsToken, zipPath, id, hostname)
                    .ConfigureAwait(false);
            }
            finally
            {
                File.Delete(zipPath);
            }
        }

        private async Task MigrateProfilesCaFingerprintsAsync(string nextCaCertificate)
        {
            // Fingerprints are lowercase SHA-256 thumbprints. The old one is read from the
            // provider, so this must run before the provider's CA is replaced.
            string nextCaFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            string oldCaFingerprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
            // If either certificate is missing, profiles are left as they are.
            if (nextCaFingerprint is null || oldCaFingerprint is null)
                return;

            // Update profiles with old CA fingerprint for this controller
            await _setup.MigrateProfilesCaFingerprintsAsync(oldCaFingerprint, nextCaFingerprint).ConfigureAwait(false);
        }

        /// <summary>
        /// Signs the given public key with the current claims token; called back by the certificate
        /// provider through the fetcher interface.
        /// </summary>
        public Task<string> SignVpnCertificateAsync(string rsaPublicKey) =>
            _coreApi.SignVpnCertificateAsync(_tokenProvider.ClaimsToken, rsaPublicKey);

        public Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl) =>
            _coreApi.GetCaCertificateAsync(controllerUrl);

        /// <summary>
        /// Asks the controller for the next CA, whereas `MigrateNextCaCertificateAsync` reads it
        /// from secure storage.
        /// </summary>
        public Task<string> GetNextCaCertificateAsync() =>
            _coreApi.GetNextCaCertificateAsync(_tokenProvider.ClaimsToken);

        /// <summary>
        /// Logs out with the current claims token; the token provider itself is not cleared here.
        /// </summary>
        public Task LogOutAsync() => _coreApi.LogOutAsync(_tokenProvider.ClaimsToken);
    }
}
