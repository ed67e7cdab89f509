using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types;

/// <summary>
/// How the UI opens a shortcut: a web link, or a remote session it starts itself.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AppShortcutType>))]
public enum AppShortcutType
{
    Web,
    WindowsRemoteSession,
    RemoteSite
}
