using Shared.Debug;

namespace Shared.Base.Threading;

public static class BackgroundTask
{
    /// <summary>
    /// Runs the work on the thread pool without waiting for it; a failure is logged.
    /// </summary>
    public static void Run(Func<Task> work, string what)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"{what} failed: {e}");
            }
        });
    }
}
