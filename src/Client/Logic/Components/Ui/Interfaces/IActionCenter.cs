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

    /// <summary>
    /// What the session's logic asks of the user.
    /// </summary>
    public interface IActionCenterSession
    {
        Task RequestNewInputAsync(IAction action);
        Task RemoveRequestAsync(IAction action, bool silent = false);
        Task CleanUpAsync();
    }

    public interface IActionCenter : IActionCenterConsumer, IActionCenterSession
    {
        event WeblinkActivatedDelegate? OnSendWeblink;
        event RemoteSessionActivatedDelegate? OnSendRemoteSession;
        event SamlLinkDelegate? OnSendSamlLink;
        event SendCurrentStateDelegate? OnSendCurrentState;
        event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;
        event MessageOfTheDayConfirmedDelegate? OnMessageOfTheDayConfirmed;
        void SendCurrentState();
        void SendSamlLink(string url, Guid? liveAppInstance);
    }

    /// <summary>
    /// Opens the links the user or a remedy asks for.
    /// </summary>
    public interface IShortcutHandler
    {
        event WeblinkActivatedDelegate? WeblinkActivated;
        Task<bool> HandleUrlAsync(string url);
    }

    /// <summary>
    /// A shortcut handler for a machine without a user's desktop: the link goes to whoever shows web
    /// links (the UI opens it), and the launch fails when nobody takes it.
    /// </summary>
    public class HeadlessShortcutHandler : IShortcutHandler
    {
        public event WeblinkActivatedDelegate? WeblinkActivated;

        public Task<bool> HandleUrlAsync(string url)
        {
            Debug.Log.Info($"Handing '{url}' to the UI.");
            WeblinkActivated?.Invoke(url);
            return Task.FromResult(WeblinkActivated != null);
        }
    }
}
