using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public enum ActionState
    {
        Pending,
        Active,
        Inactive,
        Cancelled,
        Finished
    }

    public delegate void ProcessingDoneDelegate();

    public delegate void StateChangeDelegate(ActionState state);

    /// <summary>
    /// How the user answered an action.
    /// </summary>
    public enum AnswerKind
    {
        Confirm,
        Reason,
        Password,
        Certificate,
        External,
        Code,
        Fido2,
        Push
    }

    /// <summary>
    /// The user's answer, with what was typed (a reason, a password, a code or a PIN) when any.
    /// </summary>
    public record UserAnswer(AnswerKind Kind, string? Value);

    /// <summary>
    /// An action pending for the user or the UI.
    /// </summary>
    public interface IAction
    {
        List<string> GroupIds { get; }
        Task WaitForUserInputAsync();
        Task FinishAsync();
    }

    /// <summary>
    /// An action the UI shows and answers by its id.
    /// </summary>
    public interface IUserAction : IAction
    {
        string Id { get; }
        bool Dismissable { get; }
        bool NotSupported { get; }
        Task ActivateAsync();
        Task DeactivateAsync();
    }

    public interface IProcessingAction
    {
        bool Processing { get; set; }
        event ProcessingDoneDelegate? OnProcessingDone;
    }

    public interface ILoginAction : IUserAction
    {
        ErrorMessage? ErrorMessage { get; set; }
        bool AutoLoginOngoing { get; set; }
    }

    /// <summary>
    /// Waits for the user: the wait ends when the action is submitted, cancelled or finished.
    /// </summary>
    public abstract class Action : IUserAction
    {
        private TaskCompletionSource _input = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private ActionState _state = ActionState.Pending;

        public event StateChangeDelegate? OnStateChange;

        public string Id { get; } = Guid.NewGuid().ToString();

        public List<string> GroupIds { get; } = [];

        public virtual bool Dismissable => true;

        public virtual bool NotSupported => false;

        /// <summary>
        /// Not shown: it may hold a password, a code or a PIN.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public UserAnswer? Answer { get; private set; }

        public ActionState State
        {
            get => _state;
            protected set
            {
                _state = value;
                OnStateChange?.Invoke(value);
            }
        }

        /// <summary>
        /// An answer given while the last one is still being handled waits for the next call.
        /// </summary>
        public async Task WaitForUserInputAsync()
        {
            var input = _input;
            await input.Task.ConfigureAwait(false);
            if (State is not (ActionState.Cancelled or ActionState.Finished))
            {
                Interlocked.CompareExchange(ref _input, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), input);
            }
        }

        /// <summary>
        /// The user answered.
        /// </summary>
        public virtual Task SubmitAsync()
        {
            _input.TrySetResult();
            return Task.CompletedTask;
        }

        public Task SubmitAsync(UserAnswer answer)
        {
            Answer = answer;
            return SubmitAsync();
        }

        public virtual Task ActivateAsync()
        {
            State = ActionState.Active;
            return Task.CompletedTask;
        }

        public virtual Task DeactivateAsync()
        {
            State = ActionState.Inactive;
            return Task.CompletedTask;
        }

        public virtual Task CancelAsync()
        {
            State = ActionState.Cancelled;
            _input.TrySetResult();
            return Task.CompletedTask;
        }

        public virtual Task FinishAsync()
        {
            State = ActionState.Finished;
            _input.TrySetResult();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A sign-in the user answers, with the error of the last attempt.
    /// </summary>
    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        public ErrorMessage? ErrorMessage { get; set; }

        public bool AutoLoginOngoing { get; set; }

        public override bool Dismissable => false;

        public void RemoveErrorMessage()
        {
            ErrorMessage = null;
        }

        public Task SubmitInputAsync() => SubmitWithProcessingAsync();
    }

    public abstract class AuthenticationLoginAction : LoginAction
    {
    }

    public class CredentialsLoginAction : AuthenticationLoginAction
    {
        public string? Username { get; set; }
        public Cryptography.SecureBytes? Password { get; set; }
        public bool RememberMe { get; set; }
        public bool UseStoredCredentials { get; set; }
    }

    /// <summary>
    /// A sign-in through the browser; the identity provider's link goes to the UI, and its response
    /// comes back through the client's own URL.
    /// </summary>
    public class SamlLoginAction : AuthenticationLoginAction
    {
        public bool SwitchUser { get; set; }
        public Guid? LiveAppInstance { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public string? SamlResponse { get; set; }
    }

    /// <summary>
    /// A sign-in with one of the listed certificates, chosen by its thumbprint (or its name while its
    /// PIN locks it), and its PIN.
    /// </summary>
    public class CertificateLoginAction : AuthenticationLoginAction
    {
        public List<CertificateChoice> Certificates { get; set; } = [];
        public string? Thumbprint { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public string? Pin { get; set; }

        public bool Refresh { get; set; }
    }

    public record CertificateChoice(string Name, string? Thumbprint);

    /// <summary>
    /// The second factor of a sign-in: a code, a FIDO2 key with its PIN, or a push to approve. The
    /// seed tells how the controller wants it, with what to enrol.
    /// </summary>
    public class MfaLoginAction : LoginAction
    {
        public string? Message { get; set; }
        public object? Seed { get; set; }
    }

    public class MessageOfTheDayAction(string? collective, string message) : Action
    {
        public string? Collective { get; } = collective;
        public string Message { get; } = message;
    }

    public class PasswordExpirationAction(string? message, DateTime? expires) : Action
    {
        public string? Message { get; } = message;
        public DateTime? Expires { get; } = expires;
    }

    /// <summary>
    /// A shortcut that this device cannot open.
    /// </summary>
    public class UnsupportedShortcutAction(string source) : Action
    {
        public string Source { get; } = source;
        public override bool NotSupported => true;
    }

    /// <summary>
    /// Applies a collective's profile configuration once the user agrees.
    /// </summary>
    public class ProfileConfigurationUpdateAction(Func<Task> applyProfileConfiguration) : Action
    {
        public override async Task ActivateAsync()
        {
            await base.ActivateAsync().ConfigureAwait(false);
            await applyProfileConfiguration().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// What a gateway asks the user to do for access: read a message, give a reason, a one-time
    /// password or the password again.
    /// </summary>
    public class RemedyAction : Action
    {
        public RemedyAction(UserAction.Types.Remedy remedy)
        {
            Remedy = remedy;
            if (remedy.GroupId != null)
            {
                GroupIds.Add(remedy.GroupId);
            }
        }

        public UserAction.Types.Remedy Remedy { get; }

        public string Kind => Remedy.GetType().Name;

        /// <summary>
        /// How the controller wants a one-time password answered, when the remedy asks for one.
        /// </summary>
        public object? Seed { get; set; }

        public ErrorMessage? ErrorMessage { get; set; }

        /// <summary>
        /// The app the remedy is asked for, when it is one of an app's.
        /// </summary>
        public UserAction.Types.ConsumableProperties? Properties { get; init; }
    }

    /// <summary>
    /// The user renews the sign-in through the web; Done tells the session it may go on.
    /// </summary>
    public class TokenRenewalAction(System.Action onDone) : Action
    {
        public void Done() => onDone();
    }

    /// <summary>
    /// A one-time password asked for within a time; StopTaskAsync ends the wait.
    /// </summary>
    public class OtpAction(string? message, TimeSpan timeout) : Action
    {
        private readonly CancellationTokenSource _stop = new();

        public string? Message { get; } = message;

        /// <summary>
        /// Cancels the action when no answer comes in time.
        /// </summary>
        public async Task<bool> WaitForOtpAsync()
        {
            var answered = WaitForUserInputAsync();
            var finished = await Task.WhenAny(answered, Task.Delay(timeout, _stop.Token)).ConfigureAwait(false);
            if (finished != answered)
            {
                await CancelAsync().ConfigureAwait(false);
            }

            return finished == answered && State != ActionState.Cancelled;
        }

        public async Task StopTaskAsync()
        {
            await _stop.CancelAsync().ConfigureAwait(false);
        }
    }
}
