/*
 * Platform hooks: a run check, a pause switch, cookie clearing.
 */
namespace Shared.Client.App.Interfaces;

public interface IPlatformTools
{
    bool ShouldIBeRunning { get; }
    bool Pause { set; }
    void ClearCookies();
}
