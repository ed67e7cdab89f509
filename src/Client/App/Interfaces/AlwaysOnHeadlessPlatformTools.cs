/*
 * Reports that it should run unless Pause is set; ClearCookies does nothing.
 */
namespace Shared.Client.App.Interfaces;

public class AlwaysOnHeadlessPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning
    {
        get
        {
            return !Pause;
        }
    }
    public bool Pause { get; set; }

    public void ClearCookies()
    {
    }
}
