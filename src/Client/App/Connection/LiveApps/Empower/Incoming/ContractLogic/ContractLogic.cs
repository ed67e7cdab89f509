using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using StreamJsonRpc;
using Action = Shared.Client.Logic.Components.Ui.ProviderActions.Action;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Carries out one call of the UI with its contract and gives the answer the UI receives.
/// </summary>
public abstract class ContractLogic<T>(T contract)
{
    protected T Contract { get; } = contract;

    public abstract Task<object?> RespondAsync(StatusProvider statusProvider);

    /// <summary>
    /// The current session's action center; the UI's calls about actions need a session.
    /// </summary>
    protected static ActionCenter ActionCenterOf(StatusProvider statusProvider) =>
        statusProvider.ActionCenter as ActionCenter ?? throw new LocalRpcException("No session is running.");

    protected static TAction PendingAction<TAction>(StatusProvider statusProvider) where TAction : class, IAction =>
        statusProvider.GetPendingConsumerActions().OfType<TAction>().FirstOrDefault()
        ?? throw new LocalRpcException($"Nothing pending asks for '{typeof(TAction).Name}'.");

    protected static TAction UserAction<TAction>(StatusProvider statusProvider, string? id) where TAction : class, IUserAction =>
        (id == null ? null : statusProvider.GetUserActionFromId(id) as TAction)
        ?? throw new LocalRpcException($"No pending action '{id}' of the kind '{typeof(TAction).Name}'.");

    /// <summary>
    /// Hands the user's answer to the action with the id and tells whose it was.
    /// </summary>
    protected static async Task<object?> AnswerAsync(StatusProvider statusProvider, string? id, AnswerKind kind, string? value = null)
    {
        var action = UserAction<Action>(statusProvider, id);
        await action.SubmitAsync(new UserAnswer(kind, value)).ConfigureAwait(false);
        return action.Id;
    }
}
