/*
 * A LoginLogic gets a closure over its login data and SSO flag, so each handler it creates shares
 * the same LoginData. The OnBoardingOtp state picks the on-boarding handler. Otherwise the
 * identity provider's type picks the handler.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Makes a session's sign-in with the handler of its identity provider.
/// </summary>
public class LoginLogicFactory(IActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi,
    ISecureStorage secureStorage, ISettingsManager settingsManager, IConfiguratorManager configuratorManager,
    SigninTelemetryScope signinTelemetry)
{
    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso)
    {
        return new LoginLogic(state => CreateHandler(loginData, isSso, state), shouldAutoLogin);
    }

    private ILoginHandler CreateHandler(LoginData loginData, bool isSso, LoginState state)
    {
        // The handler is headless when the settings manager reports a service; it then shows only
        // an error.
        if (state == LoginState.OnBoardingOtp)
        {
            return new OnBoardingOtpLoginHandler(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry,
                secureStorage, settingsManager.IsService);
        }

        // With isSso a credential provider reaches the last arm and throws
        // InvalidOperationException. LoginLogic catches that, logs it and tries again later.
        return loginData.IdentityProvider switch
        {
            CredentialProvider provider when !isSso => new ConnectCredentialsLoginHandler(actionCenter, appSettings, controllerLoginApi,
                secureStorage, settingsManager, loginData, signinTelemetry, provider),
            CertificateIdentityProvider provider => new CertificateLoginHandler(actionCenter, appSettings, controllerLoginApi, loginData,
                signinTelemetry, configuratorManager, settingsManager.IsService, provider),
            SamlProvider provider => new SamlLoginHandler(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry, provider),
            var provider => throw new InvalidOperationException($"No sign-in here for {provider}.")
        };
    }
}
