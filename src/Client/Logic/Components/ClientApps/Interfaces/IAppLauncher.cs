/*
 * Opens an app by URI with a source label, or as a remote session.
 */
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IAppLauncher
{
    Task LaunchAsync(string uri, string source);
    Task LaunchRemoteSessionAsync(RemoteSessionLaunchInfo info, Guid? liveAppInstance);
}
