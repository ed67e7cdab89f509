using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Where a finished sign-in leads.
/// </summary>
public enum LoginState
{
    LoggingIn,
    OnBoardingOtp
}

public interface ILoginHandler : IAsyncDisposable
{
    /// <summary>
    /// Signs in by itself when it may, else asks the user; ends when the sign-in is done.
    /// </summary>
    Task<LoginState> RunAsync(bool allowAutoLogin, ErrorMessage? errorMessage);
}

/// <summary>
/// One kind of sign-in, driven through its action in the action center: the user's answer (or the
/// stored one, when auto-login is allowed) goes to HandleInputAsync, which ends with FinishAsync
/// or asks again with RequestNewInputAsync.
/// </summary>
public abstract class LoginHandler<T> : ILoginHandler where T : class, ILoginAction, new()
{
    private readonly IActionCenter _actionCenter;
    private readonly TaskCompletionSource<LoginState> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private T? _action;

    protected LoginHandler(IActionCenter actionCenter, LoginData loginData, SigninTelemetryScope signinTelemetry)
    {
        _actionCenter = actionCenter;
        SigninTelemetry = signinTelemetry;
    }

    protected SigninTelemetryScope SigninTelemetry { get; }

    protected bool AutoLoginOngoing { get; private set; }

    public async Task<LoginState> RunAsync(bool allowAutoLogin, ErrorMessage? errorMessage)
    {
        _action = new T();
        await DefaultActionDataAsync(_action).ConfigureAwait(false);
        _action.ErrorMessage = errorMessage ?? _action.ErrorMessage;
        if (await CanAutoLoginAsync(allowAutoLogin).ConfigureAwait(false))
        {
            AutoLoginOngoing = true;
            _action.AutoLoginOngoing = true;
            try
            {
                await HandleInputAsync(_action).ConfigureAwait(false);
            }
            finally
            {
                AutoLoginOngoing = false;
            }
        }
        else
        {
            await RequestNewInputAsync(_action).ConfigureAwait(false);
        }

        return await _result.Task.ConfigureAwait(false);
    }

    protected abstract Task HandleCancelAsync(T action);

    protected abstract Task DefaultActionDataAsync(T action);

    protected abstract Task<bool> CanAutoLoginAsync(bool allowAutoLogin);

    protected abstract void RemoveErrorMessages(T action);

    protected abstract Task HandleInputAsync(T action);

    /// <summary>
    /// Shows the action, done with any earlier answer and with its error, and handles the user's
    /// answer; with showOnly it is only shown.
    /// </summary>
    protected async Task RequestNewInputAsync(T action, bool showOnly = false)
    {
        // A sign-in that was ended meanwhile, e.g. by a logout, asks for nothing more.
        if (_result.Task.IsCompleted)
        {
            return;
        }

        action.AutoLoginOngoing = AutoLoginOngoing;
        if (action is IProcessingAction processingAction)
        {
            processingAction.Processing = false;
        }

        if (showOnly)
        {
            _ = _actionCenter.RequestNewInputAsync(action);
            return;
        }

        await _actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        if (_result.Task.IsCompleted)
        {
            return;
        }

        if (action is Ui.ProviderActions.Action { State: ActionState.Cancelled })
        {
            await HandleCancelAsync(action).ConfigureAwait(false);
            _result.TrySetCanceled();
            return;
        }

        RemoveErrorMessages(action);
        await HandleInputAsync(action).ConfigureAwait(false);
    }

    protected async Task FinishAsync(LoginState state)
    {
        if (_action != null)
        {
            await _actionCenter.RemoveRequestAsync(_action, true).ConfigureAwait(false);
        }

        _result.TrySetResult(state);
    }

    public virtual async ValueTask DisposeAsync()
    {
        _result.TrySetCanceled();
        if (_action != null)
        {
            await _actionCenter.RemoveRequestAsync(_action, true).ConfigureAwait(false);
        }
    }
}
