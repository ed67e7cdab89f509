/*
 * Delivers the user's answers to pending user actions, which the UI names by id. The generic
 * RespondContractLogic sends each answer through AnswerAsync: the id must name a pending action of
 * the expected type or LocalRpcException is thrown, and the answer is a UserAnswer of a fixed kind
 * with an optional value picked from the contract. The other types act on the action center or
 * status provider directly, for the message of the day, shortcuts, profile configuration,
 * activation, fallback, updates and live apps. Most return the id of the action they handled.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user's answer to the action with the contract's id: how it was answered and what was typed.
/// </summary>
public abstract class RespondContractLogic<T>(T contract, AnswerKind kind, Func<T, string?>? value = null)
    : ContractLogic<T>(contract) where T : RespondGenericContract
{
    /// <summary>
    /// Without a value selector the answer carries null, as for the confirm, certificate, external,
    /// FIDO2 and push kinds.
    /// </summary>
    public override Task<object?> RespondAsync(StatusProvider statusProvider) =>
        AnswerAsync(statusProvider, Contract.Id, kind, value?.Invoke(Contract));
}

/// <summary>
/// Example: a contract with Id "a1" submits a Confirm answer with no value to pending action "a1"
/// and returns "a1"; an Id naming no pending action throws.
/// </summary>
public class RespondMessageContractLogic(RespondGenericContract contract) : RespondContractLogic<RespondGenericContract>(contract, AnswerKind.Confirm);

public class RespondReasonContractLogic(RespondReasonContract contract) : RespondContractLogic<RespondReasonContract>(contract, AnswerKind.Reason, c => c.Reason);

public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : RespondContractLogic<RespondCredentialsContract>(contract, AnswerKind.Password, c => c.Password);

/// <summary>
/// Certificate answers with and without a PIN share the Certificate kind; only the PIN value
/// differs.
/// </summary>
public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : RespondContractLogic<RespondGenericContract>(contract, AnswerKind.Certificate);

public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : RespondContractLogic<RespondCertificatePinContract>(contract, AnswerKind.Certificate, c => c.Pin);

public class RespondRenewExternalContractLogic(RespondGenericContract contract) : RespondContractLogic<RespondGenericContract>(contract, AnswerKind.External);

public class RespondMfaContractLogic(RespondMfaContract contract) : RespondContractLogic<RespondMfaContract>(contract, AnswerKind.Code, c => c.Pin);

public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : RespondContractLogic<RespondGenericContract>(contract, AnswerKind.Fido2);

public class RespondMfaFido2PinContractLogic(RespondMfaContract contract) : RespondContractLogic<RespondMfaContract>(contract, AnswerKind.Fido2, c => c.Pin);

/// <summary>
/// A push answer carries only the kind, so the contract is needed just for its Id.
/// </summary>
public class RespondMfaPushContractLogic(UserActionContract contract) : RespondContractLogic<UserActionContract>(contract, AnswerKind.Push);

/// <summary>
/// Renewing and entering a password send the same Password answer; which action receives it depends
/// only on the id.
/// </summary>
public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : RespondContractLogic<RespondCredentialsContract>(contract, AnswerKind.Password, c => c.Password);

public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : RespondContractLogic<RespondGenericContract>(contract, AnswerKind.Certificate);

public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : RespondContractLogic<RespondCertificatePinContract>(contract, AnswerKind.Certificate, c => c.Pin);

public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : RespondContractLogic<RespondGenericContract>(contract, AnswerKind.External);

public class RespondMotdContractLogic(MessageOfTheDayContract contract) : ContractLogic<MessageOfTheDayContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // The lookup only checks that the id names a pending message of the day; the confirmation
        // itself goes through the action center with that id and true.
        var action = UserAction<MessageOfTheDayAction>(statusProvider, Contract.Id);
        await ActionCenterOf(statusProvider).ConfirmMessageOfTheDayAsync(action.Id, true).ConfigureAwait(false);
        return action.Id;
    }
}

public class RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        var action = UserAction<UnsupportedShortcutAction>(statusProvider, Contract.Id);
        // An unsupported shortcut notice takes no answer; it is removed as a request from the
        // action center.
        await ActionCenterOf(statusProvider).RemoveRequestAsync(action).ConfigureAwait(false);
        return action.Id;
    }
}

/// <summary>
/// The user agrees to the collective's profile configuration: it is applied, and the prompt ends.
/// </summary>
public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        var action = UserAction<ProfileConfigurationUpdateAction>(statusProvider, Contract.Id);
        // ActivateAsync is awaited before the confirmation, so if it throws, no confirmation is
        // submitted.
        await action.ActivateAsync().ConfigureAwait(false);
        await action.SubmitAsync(new UserAnswer(AnswerKind.Confirm, null)).ConfigureAwait(false);
        return action.Id;
    }
}

public class ActivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // The id is not checked before the call; the answer is the action's state afterwards as
        // text, or null when the id names no Action by then.
        await ActionCenterOf(statusProvider).ActivateActionAsync(Contract.Id!).ConfigureAwait(false);
        return (statusProvider.GetUserActionFromId(Contract.Id!) as Logic.Components.Ui.ProviderActions.Action)?.State.ToString();
    }
}

public class DeactivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // As with activation, the answer is the state read back afterwards, or null when the id
        // names no Action.
        await ActionCenterOf(statusProvider).DeactivateActionAsync(Contract.Id!).ConfigureAwait(false);
        return (statusProvider.GetUserActionFromId(Contract.Id!) as Logic.Components.Ui.ProviderActions.Action)?.State.ToString();
    }
}

/// <summary>
/// The user steps back out of the action, which stays pending for a later answer.
/// </summary>
public class RespondUserActionBackContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // IUserAction as the type argument accepts a pending user action of any kind with this id.
        var action = UserAction<IUserAction>(statusProvider, Contract.Id);
        await action.DeactivateAsync().ConfigureAwait(false);
        // The state is sent explicitly after the deactivation so the UI sees the action leave its
        // active form.
        statusProvider.SendCurrentState();
        return action.Id;
    }
}

public class RespondReconnectFallbackProfileContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // The answer is IsSessionFallback read after the fallback was triggered.
        statusProvider.ManuallyTriggeredFallback();
        return Task.FromResult<object?>(statusProvider.IsSessionFallback());
    }
}

/// <summary>
/// The user stays on the profile in use; the host holds no reconnect of its own to withdraw.
/// </summary>
public class RespondReconnectFallbackProfileCancelContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider) =>
        Task.FromResult<object?>(statusProvider.IsSessionFallback());
}

public class RespondClientUpdateContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // A successful start answers true; a failure answers the error's text, or null when no
        // message came with it.
        var (success, errorMessage) = await statusProvider.StartUpdatingAsync().ConfigureAwait(false);
        return success ? true : errorMessage?.Message;
    }
}

public class AppTriggeredContractLogic(AppTriggeredContract contract) : ContractLogic<AppTriggeredContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // AppTriggered runs synchronously and the contract's id is echoed back; LiveAppInstance
        // may be null.
        ActionCenterOf(statusProvider).AppTriggered(Contract.Id!, Contract.LiveAppInstance);
        return Task.FromResult<object?>(Contract.Id);
    }
}

public class AppCancelledContractLogic(AppCancelledContract contract) : ContractLogic<AppCancelledContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // The cancellation is awaited before the id is returned.
        await ActionCenterOf(statusProvider).AppCancelledAsync(Contract.Id!).ConfigureAwait(false);
        return Contract.Id;
    }
}
