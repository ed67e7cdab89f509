using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Runs a sign-in off the business loop and tells each pass whether it is done. A sign-in that
/// asks for the on-boarding one-time password goes on with the handler for it. A sign-in that
/// cannot reach the controller, or fails otherwise without the user, is tried again later.
/// </summary>
public class LoginLogic(Func<LoginState, ILoginHandler> createHandler, Func<bool> shouldAutoLogin) : IAsyncDisposable
{
    private readonly RetryTimer _retryTimer = new RetryTimerIncreasing(1d, 30d);
    private ILoginHandler? _handler;
    private Task<LoginState>? _login;

    /// <summary>
    /// True once signed in. The logout's message is shown on the first attempt.
    /// </summary>
    public async Task<bool> ProcessAsync(ErrorMessage? logoutMessage, bool removedCredentials, Time currentTime)
    {
        if (_login == null)
        {
            if (!_retryTimer.IsDue(currentTime))
            {
                return false;
            }

            _handler = createHandler(LoginState.LoggingIn);
            var handler = _handler;
            var allowAutoLogin = shouldAutoLogin() && !removedCredentials;
            _login = Task.Run(() => handler.RunAsync(allowAutoLogin, logoutMessage));
        }

        if (!_login.IsCompleted)
        {
            return false;
        }

        try
        {
            var state = await _login.ConfigureAwait(false);
            if (state == LoginState.LoggingIn)
            {
                _retryTimer.ResetToDefault();
                return true;
            }

            await ResetAsync().ConfigureAwait(false);
            _handler = createHandler(LoginState.OnBoardingOtp);
            var otpHandler = _handler;
            _login = Task.Run(() => otpHandler.RunAsync(false, null));
            return false;
        }
        catch (OperationCanceledException)
        {
            Log.Info("Sign-in was cancelled.");
        }
        catch (Exception e) when (e is ErrorMessageException or IOException or InvalidOperationException or OnBoardingLoginException)
        {
            Log.Warn($"Sign-in failed: {e.Message}. Will try again.");
        }

        await ResetAsync().ConfigureAwait(false);
        _retryTimer.Start(currentTime);
        return false;
    }

    private async Task ResetAsync()
    {
        var handler = _handler;
        _handler = null;
        _login = null;
        if (handler != null)
        {
            await handler.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await ResetAsync().ConfigureAwait(false);
    }
}
