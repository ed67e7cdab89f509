using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Runs a sign-in off the business loop and tells each pass whether it is done. A sign-in that
/// cannot reach the controller, or fails otherwise without the user, is tried again later.
/// </summary>
public class LoginLogic(Func<ILoginHandler> createHandler, Func<bool> shouldAutoLogin) : IAsyncDisposable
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

            _handler = createHandler();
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

            Log.Warn("Sign-in needs a one-time password to on-board this device, which only the UI can give. Will try again.");
        }
        catch (OperationCanceledException)
        {
            Log.Info("Sign-in was cancelled.");
        }
        catch (Exception e) when (e is ErrorMessageException or IOException or InvalidOperationException)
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
