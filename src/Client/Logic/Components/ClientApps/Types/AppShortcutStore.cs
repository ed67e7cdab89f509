namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// The app shortcuts the UI shows for the current session.
    /// </summary>
    public class AppShortcutStore
    {
        public List<AppShortcut> Shortcuts { get; } = [];

        public void Clear() => Shortcuts.Clear();
    }

    public class AppShortcut
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Url { get; set; }
    }

    public class RemoteSessionLaunchInfo
    {
        public string? Id { get; set; }
    }
}
