using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;

namespace Shared.Client.Logic.Components.ClientApps.Store;

/// <summary>
/// The session's client apps by id, which the UI shows as shortcuts. The list is replaced as a
/// whole, so a reader never sees it change.
/// </summary>
public class ClientAppStore
{
    public IReadOnlyList<ClientApp> Shortcuts { get; private set; } = [];

    public bool StoredAppExists(string? id) => Find(id) != null;

    public ClientApp? Find(string? id) => Shortcuts.FirstOrDefault(app => app.Id == id);

    /// <summary>
    /// False when the apps are the ones already stored.
    /// </summary>
    public bool Replace(List<ClientApp> apps)
    {
        if (apps.SequenceEqual(Shortcuts))
        {
            return false;
        }

        Shortcuts = apps;
        return true;
    }

    public void Clear() => Shortcuts = [];
}

/// <summary>
/// Looks the app up anew each time: an app gone from the store ends its interaction.
/// </summary>
public class ClientAppStoreFetcher(string id, ClientAppStore clientAppStore)
{
    public ClientApp GetClientApp() =>
        clientAppStore.Find(id) ?? throw new MissingIdException($"The client app '{id}' is no longer offered.");
}
