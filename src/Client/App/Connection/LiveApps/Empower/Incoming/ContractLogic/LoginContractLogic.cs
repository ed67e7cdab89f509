/*
 * Turns the UI's sign-in calls into input for the login action pending now. Most find that action
 * by type with PendingAction, which throws LocalRpcException when none waits, copy the contract's
 * fields onto it, submit, and return the action's id. Cancelling the auto login is the exception
 * and answers with the auto login flag instead of an id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user's name and password go to the pending credentials sign-in, which answers through the
/// state it pushes: signed in, or the sign-in again with its error.
/// </summary>
public class LoginCredentialsContractLogic : ContractLogic<LoginCredentialsContract>
{
    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string? cryptoKey) : base(contract)
    {
    }

    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        var action = PendingAction<CredentialsLoginAction>(statusProvider);
        action.Username = Contract.Username;
        // The plain string from the contract is wrapped with SecureBytes.FromString before the
        // action holds it.
        action.Password = SecureBytes.FromString(Contract.Password);
        action.RememberMe = Contract.RememberMe;
        action.UseStoredCredentials = Contract.UseStoredCredentials;
        // Submitting comes last, so the action carries every field of this contract when it goes
        // on.
        await action.SubmitInputAsync().ConfigureAwait(false);
        return action.Id;
    }
}

public class LoginSamlContractLogic(LoginSamlContract contract) : ContractLogic<LoginSamlContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        var action = PendingAction<SamlLoginAction>(statusProvider);
        action.SwitchUser = Contract.SwitchUser;
        action.LiveAppInstance = Contract.LiveAppInstance;
        await action.SubmitInputAsync().ConfigureAwait(false);
        return action.Id;
    }
}

public class LoginCertificateContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        var action = PendingAction<CertificateLoginAction>(statusProvider);
        // CancelPin ends the pending certificate sign-in instead of submitting it; the contract's
        // other fields are not used then.
        if (Contract.CancelPin)
        {
            await action.CancelAsync().ConfigureAwait(false);
            return action.Id;
        }

        // A null Thumbprint keeps the certificate the action already has, so a call that only
        // sends a PIN or Refresh does not clear the choice.
        action.Thumbprint = Contract.Thumbprint ?? action.Thumbprint;
        action.Pin = Contract.Pin;
        action.Refresh = Contract.Refresh;
        await action.SubmitInputAsync().ConfigureAwait(false);
        return action.Id;
    }
}

/// <summary>
/// The PIN and refresh calls get their own types but no logic of their own; both run
/// LoginCertificateContractLogic unchanged.
/// </summary>
public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : LoginCertificateContractLogic(contract);

public class LoginCertificateRefreshContractLogic(LoginCertificateContract contract) : LoginCertificateContractLogic(contract);

/// <summary>
/// The second factor of the pending sign-in: its kind and what the user typed.
/// </summary>
public abstract class LoginMfaContractLogic<T>(T contract, AnswerKind kind, Func<T, string?> value) : ContractLogic<T>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        var action = PendingAction<MfaLoginAction>(statusProvider);
        // Processing is set true before the answer is awaited and is not reset here.
        action.Processing = true;
        // The kind is fixed per subclass and value picks the typed text: the PIN for the code and
        // FIDO2-PIN calls, null for plain FIDO2 and push.
        await action.SubmitAsync(new UserAnswer(kind, value(Contract))).ConfigureAwait(false);
        return action.Id;
    }
}

public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : LoginMfaContractLogic<LoginMfaCodeContract>(contract, AnswerKind.Code, c => c.Pin);

public class LoginMfaFido2ContractLogic(EmptyContract contract) : LoginMfaContractLogic<EmptyContract>(contract, AnswerKind.Fido2, _ => null);

public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : LoginMfaContractLogic<LoginMfaCodeContract>(contract, AnswerKind.Fido2, c => c.Pin);

public class LoginMfaPushContractLogic(EmptyContract contract) : LoginMfaContractLogic<EmptyContract>(contract, AnswerKind.Push, _ => null);

public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // This finds the first login action of any kind and does not throw when none is pending:
        // no error is removed and the answer is null.
        var action = statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        action?.RemoveErrorMessage();
        // The current state is sent even when no action was found, so the UI gets a fresh state
        // after every such call.
        statusProvider.SendCurrentState();
        return Task.FromResult<object?>(action?.Id);
    }
}

public class CancelLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // OfType also matches types derived from LoginAction, so the first pending action of any
        // of them is cancelled.
        var action = PendingAction<LoginAction>(statusProvider);
        await action.CancelAsync().ConfigureAwait(false);
        return action.Id;
    }
}

public class CancelAutoLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // ActionCenterOf throws LocalRpcException when no session runs; the answer is
        // ShouldAutoLogin as read after the cancel.
        await ActionCenterOf(statusProvider).CancelAutoLoginAsync().ConfigureAwait(false);
        return statusProvider.ShouldAutoLogin;
    }
}
