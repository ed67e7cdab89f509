using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the UI's calls against the status provider. A refusal with a message for the user reaches
/// the UI as the call's error, with that message.
/// </summary>
public class EmpowerIncomingContractLogic(StatusProvider statusProvider)
{
    public async Task<object?> ContractResponseAsync<T>(ContractLogic<T> logic)
    {
        try
        {
            return await logic.RespondAsync(statusProvider).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            throw new LocalRpcException(e.ErrorMessage.Message) { ErrorCode = e.ErrorMessage.Code };
        }
    }

    public void Logout() => statusProvider.Logout(false);

    public Task SuspendAsync() => statusProvider.SuspendAsync();

    public void Resume() => statusProvider.Resume();

    public void Shutdown() => statusProvider.Shutdown();
}
