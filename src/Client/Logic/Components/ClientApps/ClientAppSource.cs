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
            Log.Info($"{value.Count} app(s): [{string.Join(", ", value.Select(app => app.Name))}]");
        }
    }
}

public record ClientApp(string Id, string? Name, string? Url, string? Site);

public static class ClientAppParser
{
    public static List<ClientApp> ParseSiteApps(string? siteName, AppsContract appsContract) =>
        appsContract.Apps.Select(app => new ClientApp(app.Key, app.Value.Name, app.Value.Url, siteName)).ToList();
}
