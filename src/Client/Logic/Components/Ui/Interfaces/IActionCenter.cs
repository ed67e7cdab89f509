using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// What the UI reads of the pending user actions.
    /// </summary>
    public interface IActionCenterConsumer
    {
        event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
        AppShortcutStore AppShortcutStore { get; }
        List<IAction> GetPendingConsumerActions();
        IUserAction? GetUserActionFromId(string id);
    }

    public interface IActionCenter : IActionCenterConsumer
    {
        event WeblinkActivatedDelegate? OnSendWeblink;
        event RemoteSessionActivatedDelegate? OnSendRemoteSession;
        event SamlLinkDelegate? OnSendSamlLink;
        event SendCurrentStateDelegate? OnSendCurrentState;
    }
}
