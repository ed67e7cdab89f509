using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// The second half of a sign-in that on-boards this device: the user enrols the seed the controller
/// gave and answers with a code, until the controller accepts one. A new RADIUS challenge replaces
/// the seed. Without a UI nobody can answer, and the sign-in says so.
/// </summary>
public class OnBoardingOtpLoginHandler(
    IActionCenter actionCenter,
    AppSettings appSettings,
    IControllerLoginApi controllerLoginApi,
    LoginData loginData,
    SigninTelemetryScope signinTelemetry,
    bool headless)
    : ConnectLoginHandler<MfaLoginAction>(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
{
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
            await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, action.Answer?.Value ?? "",
                () => action.State == ActionState.Cancelled).ConfigureAwait(false);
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
