namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session as the UI shows it.
/// </summary>
public class SessionDetailsHandler
{
    public event Action? OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; } = new();
}

public class SessionDetails
{
    public bool PortalBannerShown { get; set; }
}
