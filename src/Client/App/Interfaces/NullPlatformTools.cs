/*
 * Always reports that it should run, discards Pause writes and clears nothing.
 */
namespace Shared.Client.App.Interfaces;

public class NullPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => true;
    public bool Pause { set { } }

    /// <summary>
    /// Virtual so that a subclass can supply real cookie clearing.
    /// </summary>
    public virtual void ClearCookies()
    {
    }
}
