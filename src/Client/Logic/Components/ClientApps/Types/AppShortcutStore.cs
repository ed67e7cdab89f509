namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// The app shortcuts the UI shows for the current session.
    /// </summary>
    public class AppShortcutStore
    {
    }

    public class RemoteSessionLaunchInfo
    {
        public string? Id { get; set; }
    }
}
