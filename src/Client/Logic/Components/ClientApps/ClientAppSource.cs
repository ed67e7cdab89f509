using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The apps the gateways offer, replaced by each site's app update.
/// </summary>
public class ClientAppSource
{
    private List<ClientApp> _clientApps = [];

    public List<ClientApp> ClientApps
    {
        get => _clientApps;
        set
        {
            _clientApps = value;
            Log.Info($"{value.Count} app(s): [{string.Join(", ", value.Select(app => app.DisplayName))}]");
        }
    }
}

/// <summary>
/// An app of a site: the shortcut the UI shows, how it opens, and the remedies asked for first.
/// </summary>
public record ClientApp(string Id, string DisplayName, AppShortcutType Type, ClientAppData Data, string? Site, bool Blocked,
    IReadOnlyList<ClientAppRemedy> Remedies)
{
    public bool IsBlocked() => Blocked;
}

public record ClientAppData(string? Uri);

public static class ClientAppParser
{
    public static List<ClientApp> ParseSiteApps(string? siteName, AppsContract appsContract) =>
        appsContract.Apps.Select(app => new ClientApp(app.Key, app.Value.Name ?? app.Key, app.Value.Type, new ClientAppData(app.Value.Url),
            siteName, app.Value.Blocked, app.Value.Remedies)).ToList();
}
