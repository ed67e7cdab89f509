namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// What the UI is told to show; the session logic raises them.
/// </summary>
public enum ToastNotificationType
{
}

public enum UiNavigationType
{
}

public enum OsNotificationType
{
}
