/*
 * Runs a username and password login against the controller. It first fills the login action from
 * the provider's remember-me flag and from any credentials kept in secure storage for the current
 * profile, and it decides whether auto-login may go ahead. When input is submitted, it builds
 * Credentials, gives them to the provider and calls the base LoginAsync. After a successful login
 * or an onboarding OTP challenge, it saves the remember-me choice and stores or removes the saved
 * credentials, except in service mode. Errors are written to the action's ErrorMessage and the
 * user is asked again, while a collective failover ends the attempt with only a log entry.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Telemetry;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectCredentialsLoginHandler(
    IActionCenter          actionCenter,
    AppSettings            appSettings,
    IControllerLoginApi    controllerLoginApi,
    ISecureStorage         secureStorage,
    ISettingsManager       settingsManager,
    LoginData              loginData,
    SigninTelemetryScope   signinTelemetry,
    CredentialProvider     provider)
    : ConnectLoginHandler<CredentialsLoginAction>(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
{
    private readonly ISecureStorage      _secureStorage  = secureStorage;
    private readonly ISettingsManager    _settingsManager = settingsManager;
    private readonly CredentialProvider  _provider       = provider;

    protected override Task HandleCancelAsync(CredentialsLoginAction action)
    {
        return Task.CompletedTask;
    }

    protected override async Task DefaultActionDataAsync(CredentialsLoginAction action)
    {
        // The checkbox starts from the provider's last saved value, which StoreSettingsAsync
        // updates after each login that gets through.
        action.RememberMe = _provider.RememberMe;

        if (_settingsManager.Profile == null)
        {
            Debug.Log.Warn($"Settings manager profile is null. Cannot fetch credentials.");
        }
        else
        {
            // When nothing is stored for the profile, both Username and Password become null
            // rather than keeping earlier values.
            Credentials? credentials = await _secureStorage.FetchCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
            action.Username = credentials?.Username;
            action.Password = credentials?.SecurePassword;
        }

        // HandleInputAsync reads this flag later to decide whether to fetch the stored password in
        // place of the typed one.
        action.UseStoredCredentials = LoginData.UseStoredCredentials;
    }

    protected override async Task<bool> CanAutoLoginAsync(bool allowAutoLogin)
    {
        var hasStoredCredentials = _settingsManager.Profile != null && await _secureStorage.HasCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
        // Service mode always allows auto-login, and web mode only needs stored credentials.
        // Otherwise all three conditions must hold: for example, stored credentials true,
        // allowAutoLogin true and RememberMe false gives false.
        return _settingsManager.IsService || (_settingsManager.IsWeb && hasStoredCredentials) || (hasStoredCredentials && allowAutoLogin && _provider.RememberMe);
    }

    protected override void RemoveErrorMessages(CredentialsLoginAction action)
    {
        // Username or password is wrong. Keep the message.
    }

    protected override async Task HandleInputAsync(CredentialsLoginAction action)
    {
        var username = action.Username;
        // The local clone is disposed when the method ends and the action's copy is disposed at
        // once. A missing password becomes SecureBytes.Empty, so the Length check below works.
        using var password = action.Password?.Clone() ?? SecureBytes.Empty;
        action.Password?.Dispose();

        // An empty username always fails. An empty password only fails when stored credentials are
        // not being used.
        if (string.IsNullOrEmpty(username) || (!action.UseStoredCredentials && password.Length == 0))
        {
            Debug.Log.Debug($"No credentials provided.");
            action.ErrorMessage = new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // If stored credentials are wanted but the profile is null, the typed password is used. If
        // the fetch finds nothing, securePassword is null and the next line falls back to a new
        // SecureBytes.
        SecureBytes? securePassword = action.UseStoredCredentials && _settingsManager.Profile != null
            ? (await _secureStorage.FetchCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false))?.SecurePassword
            : password;

        // Credentials get their own clone, because the local password is disposed when this method
        // returns.
        var credentials = new Credentials(username, securePassword?.Clone() ?? new SecureBytes());
        _provider.Credentials = credentials;

        try
        {
            await LoginAsync();

            await StoreSettingsAsync(action, credentials).ConfigureAwait(false);

            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            return;
        }
        catch (OnBoardingOtpException)
        {
            // Settings are saved before the seed request, so the remember-me choice and the
            // credentials persist even if seed setup fails.
            await StoreSettingsAsync(action, credentials).ConfigureAwait(false);

            try
            {
                // The seed is kept in the shared LoginData so the OnBoardingOtp state can read it.
                LoginData.OnBoardingOtpSeed = await InitializeOnBoardingOtpSeedAsync().ConfigureAwait(false);
                await FinishAsync(LoginState.OnBoardingOtp).ConfigureAwait(false);
                return;
            }
            catch (CollectiveFailoverPendingException)
            {
                Debug.Log.Info("Credentials login aborted due to collective failover during onboarding OTP setup.");
                return;
            }
            catch (ErrorMessageException e)
            {
                // Control then falls through to the final RequestNewInputAsync so the message is
                // shown.
                action.ErrorMessage = e.ErrorMessage;
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            Debug.Log.Info("Credentials login aborted due to collective failover during login.");
            return;
        }
        catch (IOErrorMessageException e)
        {
            // During auto-login, input is requested with the extra flag and the exception is
            // rethrown so the caller leaves auto-login. Outside auto-login, the error is handled
            // like any other message exception.
            if (AutoLoginOngoing)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.AutoLoginOngoing = true;
                await RequestNewInputAsync(action, true).ConfigureAwait(false);

                // Throw exception to exit auto login.
                throw;
            }

            action.ErrorMessage = e.ErrorMessage;
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }

        // Only the error paths reach this line, because every success or failover path returns
        // earlier.
        await RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private async Task StoreSettingsAsync(CredentialsLoginAction action, Credentials credentials)
    {
        // Service mode saves neither the remember-me flag nor the credentials.
        if (_settingsManager.IsService)
            return;

        // Enabled forces true and Disabled forces false. Null or Show keep the user's checkbox,
        // and any other value leaves the provider's current setting unchanged.
        _provider.RememberMe = LoginData.ForceKeepMeSignedIn switch
        {
            null => action.RememberMe,
            Toggle.Enabled => true,
            Toggle.Disabled => false,
            Toggle.Show => action.RememberMe,
            _ => _provider.RememberMe
        };

        // The provider setting is saved before the credentials are stored or removed, so both
        // reflect the same RememberMe value.
        await AppSettings.Setup.UpdateIdentityProviderAsync(_provider).ConfigureAwait(false);

        if (_settingsManager.Profile == null)
        {
            Debug.Log.Info($"Settings manager profile is null. Cannot store credentials.");
        }
        else if (_provider.RememberMe)
        {
            await _secureStorage.StoreCredentialsAsync(credentials, _settingsManager.Profile).ConfigureAwait(false);
        }
        else
        {
            // Turning remember-me off clears credentials saved by an earlier login.
            await _secureStorage.RemoveCredentialsAsync(_settingsManager.Profile).ConfigureAwait(false);
        }
    }
}
