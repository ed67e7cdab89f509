/*
 * Runs the client's sign-in against a controller in two stages. Initialization stores the
 * controller URL, loads or fetches the CA certificate, checks a newly fetched certificate against
 * the expected current or next fingerprint, and resolves the named identity provider. Login then
 * gets a claims token, entitlement tokens and a VPN certificate, one after another; the OTP
 * on-boarding methods need both fields set first, which EnsureOperationValid checks. Each step can
 * be wrapped by the optional telemetry scope, and many transport failures raise the failover event
 * before being turned into ErrorMessageException or IOErrorMessageException with a display
 * message. CleanUp, also called by Dispose, clears tokens and state.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Telemetry;
using Shared.Utility.Json;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// requireCaCertificateInSystemStorage is only passed on to RetrieveCaCertificateAsync. When
/// signinTelemetry is null, the phase and MFA wrappers below just run their action.
/// </summary>
public class ControllerLoginApi(
    IControllerApi controllerApi,
    ICertificateProvider certificateProvider,
    ISecureStorage secureStorage,
    ITokenProvider tokenProvider,
    bool requireCaCertificateInSystemStorage,
    SigninTelemetryScope? signinTelemetry = null
    ) : IControllerLoginApi, IDisposable
{
    /// <summary>
    /// Null until SetNewControllerAsync runs and again after CleanUp. Most operations refuse to run
    /// while it is null.
    /// </summary>
    private ControllerUrl? _controllerUrl;
    /// <summary>
    /// Set by a successful InitializeControllerAsync and replaced by LoginAsync with the provider
    /// from the login data.
    /// </summary>
    private IdentityProvider? _identityProvider;
    /// <summary>
    /// Shared by both DNS probes: it is the DnsClient query timeout and the cancellation delay for
    /// the system resolver.
    /// </summary>
    private readonly TimeSpan _dnsResponseTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The initial handler returns false, so with no other subscriber TriggerFailoverAsync never
    /// throws.
    /// </summary>
    public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync = () => Task.FromResult(false);

    /// <summary>
    /// Awaits the failover event. When the result is true it throws
    /// CollectiveFailoverPendingException. Callers await this inside their catch blocks, so that
    /// exception then replaces the error they would have thrown next.
    /// </summary>
    private async Task TriggerFailoverAsync()
    {
        var collectiveFailoverPending = await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);

        if (collectiveFailoverPending)
            throw new CollectiveFailoverPendingException();
    }

    /// <summary>
    /// Clears the claims token and authorization data on the token provider as well as the
    /// certificate provider's login tokens. Every failure clause of LoginAsync calls it, and so
    /// does CleanUp.
    /// </summary>
    private void CleanLoginTokens()
    {
        tokenProvider.ClaimsToken = null;
        tokenProvider.AuthorizationData = null;
        certificateProvider.CleanLoginTokens();
    }

    /// <summary>
    /// With checkAll false only the controller URL is required. With true the identity provider
    /// must be set as well. Both failures log first and then throw InvalidOperationException.
    /// </summary>
    private void EnsureOperationValid(bool checkAll = false)
    {
        if (_controllerUrl == null)
        {
            Log.Error("Login called without Controller URL.");
            throw new InvalidOperationException();
        }

        if (!checkAll)
            return;

        if (_identityProvider == null)
        {
            Log.Error("Login called without Identity Provider.");
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// True only when the URL and the provider are both stored and the API wrapper reports itself
    /// initialized.
    /// </summary>
    public bool IsControllerInitialized() => _controllerUrl != null && _identityProvider != null && controllerApi.IsInitialized;

    /// <summary>
    /// Initializes the controller API by fetching the CA certificate and the provider details.
    /// </summary>
    /// <param name="controllerUrl">The URL of the controller.</param>
    /// <param name="caFingerprint">Optional fingerprint of the CA certificate for verification.</param>
    /// <param name="identityProviderName">The name of the identity provider to fetch.</param>
    /// <param name="nextCaFingerprint">The fingerprint of the next CA certificate (used for trying to connect with the upcoming CA); this will only be,
    /// considered when checking the fingerprint.</param>
    /// <returns>The fetched identity provider.</returns>
    public async Task<(IdentityProvider, string?, string?)> InitializeControllerAsync(ControllerUrl controllerUrl, string? caFingerprint, string identityProviderName,
        string? nextCaFingerprint)
    {
        // Runs under the Initialize telemetry phase. The tuple holds the provider, the newly
        // fetched certificate (null when none was fetched or after a CA migration) and the
        // fingerprint it matched.
        return await RunControllerPhaseAsync<(IdentityProvider, string?, string?)>(SigninControllerPhase.Initialize, async () =>
        {
            string? newCertificateFingerprint = null;
            var newCertificate = await SetNewControllerAsync(controllerUrl).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(newCertificate)) // only null if the CA certificate was already loaded
            {
                // A freshly fetched certificate with no expected fingerprint is rejected rather
                // than accepted unchecked.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");

                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                // The controller's fingerprint is the lowercase SHA-256 thumbprint of the
                // certificate. CheckFingerprints compares it case-insensitively, so an uppercase
                // fingerprint from the URL still matches.
                var caFingerprintOnController = newCertificate.GetSha256ThumbprintLower();

                if (!CheckFingerprints(caFingerprintOnController, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    Log.Warn("CA fingerprint does not match the one from the URL. " +
                             $"URL: {caFingerprint}, Controller: {caFingerprintOnController}\n" +
                             $"Full Certificate: {newCertificate}");

                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
                
                Log.Info("CA fingerprint verified.");
            }

            // The provider is fetched only after certificate handling, so the request goes through
            // the API initialized in SetNewControllerAsync. Errors from this call are translated
            // in FetchIdentityProviderAsync.
            var identityProvider = await FetchIdentityProviderAsync(identityProviderName).ConfigureAwait(false);

            Log.Info($"Identity Provider {identityProviderName} found.");

            // The field is written only after the fingerprint check and the provider lookup have
            // both succeeded.
            _identityProvider = identityProvider;
            return (identityProvider, newCertificate, newCertificateFingerprint);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries the current fingerprint first and then the next one. Example: controller "ab12",
    /// current "AB12" gives true with the current value. With current "cd34" and next "ab12" it
    /// gives true with the next value. On false the out value may still hold the next fingerprint,
    /// so it is only meaningful on true.
    /// </summary>
    private static bool CheckFingerprints(string caFingerprintOnController, string? caFingerprint, string? nextCaFingerprint,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? matchingFingerprint)
    {
        if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
        {
            matchingFingerprint = caFingerprint!;
            return true;
        }

        matchingFingerprint = nextCaFingerprint;
        return !string.IsNullOrEmpty(nextCaFingerprint) &&
               caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// The URL is stored before any network call, so it stays set even when this method throws.
    /// Every failure is converted into an ErrorMessageException or IOErrorMessageException carrying
    /// a display message.
    /// </summary>
    private async Task<string?> SetNewControllerAsync(ControllerUrl controllerUrl)
    {
        _controllerUrl = controllerUrl;
        Log.Debug($"HostInfo '{controllerUrl}'");

        string? newCertificate;

        try
        {
            // Null here means no new certificate was fetched. The API is then initialized with the
            // certificate the provider already holds.
            newCertificate = await certificateProvider.RetrieveCaCertificateAsync(controllerUrl, controllerApi, secureStorage, requireCaCertificateInSystemStorage)
                .ConfigureAwait(false);

            try
            {
                await controllerApi.InitializeAsync(controllerUrl, newCertificate ?? certificateProvider.CaCertificate).ConfigureAwait(false);
            }
            catch (CertificateInvalidException e)
            {
                // checks failed with both currently used CA certs - we should reset the certificate and try again without it
                //   as the machine might have been updated and the provider has generated a new CA (failover scenario)
                newCertificate = null;

                // Recovery happens only for an invalid CA where migrating to the next CA succeeds.
                // The method then returns null, so InitializeControllerAsync skips the fingerprint
                // check. Any other case throws an ErrorMessageException, which no outer clause
                // catches.
                if (!e.InvalidCa || !await controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError); //throw from inner catch if fallback fails
            }
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        catch (HttpException e)
        {
            // Status codes below 500 are reported as "not a controller" and the rest as an
            // internal error: for example 404 gives NotAController and 503 gives InternalError. No
            // failover is triggered at this stage.
            if (e.StatusCode < 500)
            {
                // 404 or other means that details chosen doesn't exist.
                Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                             $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (IOException e)
        {
            Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
            // Carries the raw IO message instead of a display message.
            throw new IOErrorMessageException(e.Message);
        }

        return newCertificate;
    }
    
    /// <summary>
    /// A null contract means the name is unknown and becomes InvalidIdentityProvider. Exceptions
    /// other than HttpException pass through unchanged.
    /// </summary>
    private async Task<IdentityProvider> FetchIdentityProviderAsync( string identityProviderName)
    {
        try
        {
            var provider = await controllerApi.FetchIdentityProviderByNameAsync(identityProviderName).ConfigureAwait(false);

            if (provider == null)
            {
                Log.Info($"Identity Provider {identityProviderName} could not be found.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            return IdentityProvider.CreateDefaultProviderFromContract(provider);
        }
        catch (HttpException e)
        {
            // Same split as during certificate retrieval: below 500 gives NotAController, 500 and
            // above gives InternalError.
            if (e.StatusCode < 500)
            {
                // 404 or other means that details chosen doesn't exist.
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                             $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Only the URL is required here, because the provider comes from loginData. Every listed
    /// failure clears the login tokens before rethrowing or translating. Exceptions matching none
    /// of these clauses propagate unchanged and leave the tokens in place.
    /// </summary>
    public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
    {
        EnsureOperationValid();

        // The login data's provider replaces the one from initialization. The token phases below
        // check for it with EnsureOperationValid(true).
        _identityProvider = loginData.IdentityProvider;
        
        Log.Info($"Logging in using '{_identityProvider?.Name}'.");

        try
        {
            // The three phases run in sequence, and an exception in one skips the ones after it.
            // The entitlement and VPN phases call EnsureOperationValid(true) and so rely on the
            // provider assigned above.
            await LoginControllerAsync(loginData, displayMessages).ConfigureAwait(false);
            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);

            Log.Debug($"Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // Thrown by RetrieveEntitlementTokenCoreAsync when no entitlement token came back.
            CleanLoginTokens();

            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (CollectiveFailoverPendingException)
        {
            Log.Info("Login aborted due to collective failover during token retrieval.");
            CleanLoginTokens();

            throw;
        }
        catch (ErrorMessageException)
        {
            Log.Debug("Failed to login.");
            CleanLoginTokens();

            throw;
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            CleanLoginTokens();

            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (OnBoardingOtpException)
        {
            // Raised by LoginControllerCoreAsync when the controller answers 412 with OtpRequired.
            // It carries the OTP message and username to the caller.
            Log.Info("Two factor authentication required for on-boarding.");
            CleanLoginTokens();

            throw;
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            CleanLoginTokens();

            throw new ErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Needs a prior login, because GetRequiredIdentityProvider checks both fields. Unlike
    /// LoginAsync, it does not clear tokens on failure; most failures instead trigger failover
    /// before being translated. loginData.OnBoardingOtpSeed is assumed to be set.
    /// </summary>
    public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
    {
        var identityProvider = GetRequiredIdentityProvider();

        try
        {
            await RunControllerMfaChallengeAsync(async () =>
            {
                var response = await controllerApi.ValidateOnBoardingOtpAsync(identityProvider, loginData.OnBoardingOtpSeed!, otp, isCanceled)
                    .ConfigureAwait(false);

                // A null response simply adds no password warning.
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);
            })
            .ConfigureAwait(false);

            // Marks the MFA step successful only once validation returned without throwing.
            // Entitlement and VPN phases follow as in LoginAsync.
            signinTelemetry?.CompleteControllerMfa(SigninResult.Success);
            await RetrieveEntitlementTokenAsync(loginData).ConfigureAwait(false);
            await UpdateVpnTokenAsync().ConfigureAwait(false);

            Log.Debug($"Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // For SAML providers the NoEntitlementException is passed on untranslated.
            if (loginData.IdentityProvider is SamlProvider)
                throw;

            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new ErrorMessageException(e.Message);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new ErrorMessageException(e.Message);
        }
        catch (HttpException)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (ArgumentException e)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator+" ("+e.Message+")");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Runs under the Initialize phase and does not call EnsureOperationValid.
    /// </summary>
    public async Task<ProviderNameObject?> GetProviderDetailsAsync(string providerName)
    {
        return await RunControllerPhaseAsync(SigninControllerPhase.Initialize, () => GetProviderDetailsCoreAsync(providerName)).ConfigureAwait(false);
    }

    private async Task<ProviderNameObject?> GetProviderDetailsCoreAsync(string providerName)
    {
        try
        {
            Log.Info($"Fetching provider details for '{providerName}'.");
            return await controllerApi.FetchIdentityProviderByNameAsync(providerName).ConfigureAwait(false);
        }
        catch (CertificateInvalidException e)
        {
            // An invalid CA is retried once after migrating to the next CA. Exceptions from that
            // retry propagate untranslated.
            if (!e.InvalidCa || !await controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
                throw new IOErrorMessageException(e.Message);

            return await controllerApi.FetchIdentityProviderByNameAsync(providerName).ConfigureAwait(false);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            // Failover runs before the connection error is reported, so a pending collective
            // failover replaces that error.
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }
    private async Task LoginControllerAsync(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        // The predicate passed to the telemetry scope marks OnBoardingOtpException as expected,
        // since that exception continues the login into OTP on-boarding.
        await RunControllerPhaseAsync(SigninControllerPhase.Authentication, () => LoginControllerCoreAsync(loginData, authenticationDisplayMessage),
            exception => exception is OnBoardingOtpException).ConfigureAwait(false);
    }

    private async Task LoginControllerCoreAsync(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        Log.Info($"Authenticating for the first time. {loginData.IdentityProvider.Name}");

        // Clears the certificate provider's login tokens before requesting a new claims token.
        certificateProvider.CleanLoginTokens();

        PostAuthenticationResponse? response;

        try
        {
            response = await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);

            if (response == null)
                throw new ArgumentNullException(nameof(response));

            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (CertificateInvalidException e)
        {
            // checks failed with both currently used CA certs - we should reset the certificate and try again without it
            //   as the machine might have been updated and the provider has generated a new CA (failover scenario)
            if (!e.InvalidCa || !await controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
                throw;
            
            // Retry after a successful migration. Its result is not null-checked, and its
            // exceptions escape this try's clauses.
            var responseRetriedWithNextCa = await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
            
            AddPasswordWarningUserActionIfNeeded(loginData, responseRetriedWithNextCa.PasswordWarning);
        }
        catch (HttpSeeOtherException)
        {
            // Rethrown unchanged, so it never reaches the generic HttpException handling below and
            // triggers no failover.
            throw;
        }
        catch (HttpNotAcceptableException e)
        {
            // 406 is treated as an API version mismatch. LoginAsync turns it into
            // ApiIncompatibleError after clearing tokens.
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpUnauthorizedException)
        {
            Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
            // The stored provider's token is discarded before the configured authentication-failed
            // message is reported. No failover happens for bad credentials.
            _identityProvider?.DiscardToken();

            throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
        }
        catch (HttpPreconditionFailedException exception)
        {
            // The 412 body is parsed as an on-boarding contract. Only OtpRequired true leads to
            // the OTP flow; anything else, including a null contract, becomes
            // OnBoardingFailedError.
            var onBoardingContract = exception.Body.ToObject<OnBoardingRestErrorContract>();

            if (onBoardingContract is { OtpRequired: true })
            {
                throw new OnBoardingOtpException
                {
                    OtpMessage = onBoardingContract.OtpMessage,
                    Username = onBoardingContract.Username
                };
            }

            Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. {onBoardingContract?.Message}");
            throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        // Not an error in the HTTP request per se, but this means something's wrong with our certificates
        catch (CryptographicException e)
        {
            // Passes the cryptography message through with no failover.
            throw new ErrorMessageException(e.Message);
        }
        catch (ArgumentException e)
        {
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator+" ("+e.Message+")");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Adds a consumable only when the controller sent a password warning.
    /// </summary>
    private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract? passwordWarning)
    {
        if (passwordWarning != null)
            loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
    }

    private async Task RetrieveEntitlementTokenAsync(LoginData loginData)
    {
        await RunControllerPhaseAsync(SigninControllerPhase.Authorize, () => RetrieveEntitlementTokenCoreAsync(loginData)).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires both the URL and the provider. A null result or zero tokens both end in
    /// NoEntitlementException, because `null &gt; 0` is false. That exception is not caught here
    /// and reaches the login methods.
    /// </summary>
    private async Task RetrieveEntitlementTokenCoreAsync(LoginData loginData)
    {
        EnsureOperationValid(true);

        try
        {
            Log.Info($"Getting entitlement tokens for the first time.");

            var authorizationData = await controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
            
            if (authorizationData?.Tokens.Count > 0)
            {
                Log.Debug($"Successfully retrieved entitlement token(s) during login.");

                UpdateLoginData(loginData, authorizationData);
            }
            else
            {
                Log.Info($"No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                             $" Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpLicenseException e)
        {
            Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
            // Failover here doesn't make much sense as it shouldn't be different in another controller.
            // But just to be on the safe side and sync the collective as what is correct then...
            await TriggerFailoverAsync().ConfigureAwait(false);
            // The HTTP status code is passed along with the license message.
            throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                             $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            // Other rejections carry the raw exception message rather than a display message.
            throw new ErrorMessageException(e.Message);
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            await TriggerFailoverAsync().ConfigureAwait(false);

            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Warn($"Claims token update failed: {e.Message}");
            // No failover for a rejected claims token.
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }
    }

    /// <summary>
    /// The message of the day becomes a full-screen consumable only when it is non-empty.
    /// ForceKeepMeSignedIn is overwritten every time, so missing client settings set it to null.
    /// </summary>
    private void UpdateLoginData(LoginData loginData, Client.Tokens.AuthorizationData authorizationData)
    {
        var motd = authorizationData.MessageOfTheDay;

        if (!string.IsNullOrEmpty(motd))
            loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url?.Host, motd));

        loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
    }

    private async Task UpdateVpnTokenAsync()
    {
        await RunControllerPhaseAsync(SigninControllerPhase.VpnCertificate, UpdateVpnTokenCoreAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// A false result from the controller becomes LoginFailed. That ErrorMessageException is not
    /// caught by the clauses below, so it triggers no failover.
    /// </summary>
    private async Task UpdateVpnTokenCoreAsync()
    {
        EnsureOperationValid(true);

        try
        {
            Log.Info($"Updating vpn certificate.");

            var success = await controllerApi.UpdateVpnCertificateAsync().ConfigureAwait(false);

            if (success)
            {
                Log.Debug($"Successfully retrieved vpn certificate during login.");
                return;
            }
            else
            {
                Log.Info($"Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                             $" Reason: {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                             $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            await TriggerFailoverAsync().ConfigureAwait(false);
            throw new ErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// ! NEEDS LOGIN FIRST !
    /// </summary>
    /// <returns> Values to inform user how to set up Authenticator app</returns>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync()
    {
        // Requires a prior login; the seed request runs inside the MFA-challenge telemetry
        // wrapper.
        var identityProvider = GetRequiredIdentityProvider();

        return await RunControllerMfaChallengeAsync(() => controllerApi.InitializeOnBoardingOtpSeedAsync(identityProvider)).ConfigureAwait(false);
    }

    private IdentityProvider GetRequiredIdentityProvider()
    {
        EnsureOperationValid(checkAll: true);
        // EnsureOperationValid(checkAll: true) already throws when the provider is null.
        return _identityProvider ?? throw new InvalidOperationException("Login must be called before completing identity-provider dependent operations.");
    }

    /// <summary>
    /// The four wrappers share one pattern. With a telemetry scope the action runs through it,
    /// together with the phase and the expected-exception predicate where there is one. Without a
    /// scope the action's own task is returned.
    /// </summary>
    private Task RunControllerPhaseAsync(SigninControllerPhase phase, Func<Task> action, Func<Exception, bool>? isExpectedException = null)
    {
        return signinTelemetry?.RunControllerPhaseAsync(phase, action, isExpectedException) ?? action();
    }

    private Task<T> RunControllerPhaseAsync<T>(SigninControllerPhase phase, Func<Task<T>> action, Func<Exception, bool>? isExpectedException = null)
    {
        return signinTelemetry?.RunControllerPhaseAsync(phase, action, isExpectedException) ?? action();
    }

    private Task RunControllerMfaChallengeAsync(Func<Task> action)
    {
        return signinTelemetry?.RunControllerMfaChallengeAsync(action) ?? action();
    }

    private Task<T> RunControllerMfaChallengeAsync<T>(Func<Task<T>> action)
    {
        return signinTelemetry?.RunControllerMfaChallengeAsync(action) ?? action();
    }

    /// <summary>
    /// Mobile platforms use the system resolver instead of DnsClient.
    /// </summary>
    private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    /// <summary>
    /// Returns false when no controller host is known. On desktop it sends an uncached A query with
    /// the shared timeout, and any reply that arrives without an exception counts as responsive,
    /// because the answer records are not inspected.
    /// </summary>
    public async Task<bool> IsDnsResponsive()
    {
        var host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
            return false;
        if (IsMobile)
            return await HandleMobileIsDnsResponsive();
        try
        {
            var lookup = new DnsClient.LookupClient();
            var question = new DnsClient.DnsQuestion(host, DnsClient.QueryType.A, DnsClient.QueryClass.IN);
            var options = new DnsClient.DnsQueryAndServerOptions()
            {
                UseCache = false,
                Timeout = _dnsResponseTimeout
            };
            // Any exception, including a timeout, is logged at debug level and reported as false.
            await lookup.QueryAsync(question, options);
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug($"DNS lookup failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Resolution is cancelled after the shared timeout. The result is true only when at least one
    /// address came back, so an empty result counts as unresponsive.
    /// </summary>
    private async Task<bool> HandleMobileIsDnsResponsive()
    {
        var host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
            return false;
        try
        {
            using var cts = new CancellationTokenSource(_dnsResponseTimeout);
            var address = await System.Net.Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            return address != null && address.Length > 0;
        }
        catch (Exception ex)
        {
            Log.Debug($"DNS resolution failed for host '{host}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Clears tokens first, then the stored URL and provider, and finally the API wrapper's state.
    /// Afterwards InitializeControllerAsync must run again before logging in.
    /// </summary>
    public void CleanUp()
    {
        CleanLoginTokens();
        _controllerUrl = null;
        _identityProvider = null;
        controllerApi.CleanUp();
    }

    /// <summary>
    /// Disposing only performs CleanUp.
    /// </summary>
    public void Dispose() => CleanUp();
}
