using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.FIDO2;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// The second half of a sign-in that on-boards this device: the user enrols the seed the controller
/// gave and answers with a code, until the controller accepts one. A new RADIUS challenge replaces
/// the seed. A FIDO2 seed is answered by the security key, whose key pair is made at first use and
/// kept in the secure storage. Without a UI nobody can answer, and the sign-in says so.
/// </summary>
public class OnBoardingOtpLoginHandler(
    IActionCenter actionCenter,
    AppSettings appSettings,
    IControllerLoginApi controllerLoginApi,
    LoginData loginData,
    SigninTelemetryScope signinTelemetry,
    ISecureStorage secureStorage,
    bool headless)
    : ConnectLoginHandler<MfaLoginAction>(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
{
    private readonly Fido2Authenticator _securityKey = new(secureStorage);

    protected override Task HandleCancelAsync(MfaLoginAction action) => Task.CompletedTask;

    protected override Task DefaultActionDataAsync(MfaLoginAction action)
    {
        action.Message = LoginData.OnBoardingOtpMessage;
        action.Seed = LoginData.OnBoardingOtpSeed;
        if (headless)
        {
            Debug.Log.Warn(DisplayMessages.OnBoardingOtpNeedsUi);
            action.ErrorMessage = new ErrorMessage(DisplayMessages.OnBoardingOtpNeedsUi);
        }

        return Task.CompletedTask;
    }

    protected override Task<bool> CanAutoLoginAsync(bool allowAutoLogin) => Task.FromResult(false);

    protected override void RemoveErrorMessages(MfaLoginAction action)
    {
        action.ErrorMessage = null;
    }

    protected override async Task HandleInputAsync(MfaLoginAction action)
    {
        try
        {
            var otp = action.Answer is { Kind: AnswerKind.Fido2 } && LoginData.OnBoardingOtpSeed is FIDO2Otp fido2
                ? await _securityKey.SignAsync(fido2, action.Answer.Value).ConfigureAwait(false)
                : action.Answer?.Value ?? "";
            await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, otp, () => action.State == ActionState.Cancelled).ConfigureAwait(false);
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            return;
        }
        catch (CollectiveFailoverPendingException)
        {
            Debug.Log.Info("On-boarding aborted due to collective failover.");
            return;
        }
        catch (RadiusReinitializeException e)
        {
            LoginData.OnBoardingOtpSeed = await InitializeOnBoardingOtpSeedAsync().ConfigureAwait(false);
            action.Seed = LoginData.OnBoardingOtpSeed;
            action.ErrorMessage = new ErrorMessage(e.Message);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }

        await RequestNewInputAsync(action).ConfigureAwait(false);
    }
}
