using Shared.Client.Logic.Components.ClientApps.Store;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// The client app store as the UI sees it: the shortcuts of the current session.
    /// </summary>
    public class AppShortcutStore : ClientAppStore;

    public class RemoteSessionLaunchInfo
    {
        public string? Id { get; set; }
    }
}
