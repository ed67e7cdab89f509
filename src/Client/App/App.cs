/*
 * App adds a replaceable service listener on top of the business logic that ApplicationContext
 * hosts. RunUntilExit starts the business logic first, then creates and starts a listener from the
 * factory, then waits for the logic task to finish. Each listener's OnShutdown event is wired to
 * ShutdownBusinessLogic, so the listener can stop the logic. Replacing or disposing a listener
 * always unsubscribes that handler before disposing it. RestartServiceListenerIfNeededAsync
 * creates a listener if none exists; otherwise it pings the current one and raises
 * OnServiceListenerReady only if the ping succeeds.
 */
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;
namespace Shared.Client.App;

public class App : ApplicationContext
{
    private readonly IServiceListenerFactory _serviceListenerFactory;
    private const bool _isDebug = false;
    public const bool DefaultQuitOnConnectionLost = true;

    private IServiceListener? _serviceListener;

    public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory) :
        base(logicFactory)
    {
        _serviceListenerFactory = serviceListenerFactory;
    }

    /// <summary>
    /// Raised only from RestartServiceListenerIfNeededAsync, after an existing listener answers a
    /// ping; a newly created listener does not raise it.
    /// </summary>
    public event Action? OnServiceListenerReady;

    /// <summary>
    /// Each call adds another handler to the process-wide event, so calling this twice logs every
    /// unhandled exception twice.
    /// </summary>
    public static void RegisterAppExceptionHandler()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = (Exception)args.ExceptionObject;
            Log.Fatal(LogExtensions.CreateCallerLog(nameof(App), $"Unhandled exception '{ex}")
            );
        };
    }

    /// <summary>
    /// Runs func every time and returns its result; no build or debug check is made here.
    /// </summary>
    public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
    {
        return func();
    }

    /// <summary>
    /// The listener is unsubscribed before it is disposed, so it can no longer call
    /// ShutdownBusinessLogic; the base then shuts down and disposes the business logic.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
            _serviceListener = null;
        }

        await base.DisposeAsyncCore().ConfigureAwait(false);
    }

    /// <summary>
    /// A missing listener is created without a ping, and no ready event is raised for it. A
    /// listener that fails every ping is replaced inside CheckServiceListenerAsync.
    /// </summary>
    public async Task RestartServiceListenerIfNeededAsync()
    {
        if (_serviceListener == null)
        {
            RestartServiceListener();
        }
        else if (await CheckServiceListenerAsync().ConfigureAwait(false))
        {
            OnServiceListenerReady?.Invoke();
        }
    }

    private async Task<bool> CheckServiceListenerAsync()
    {
        if (_serviceListener == null)
        {
            return false;
        }

        // Tries up to three pings of 1000 each, with a 1 s delay only between attempts: three
        // failures cost about two seconds of delay plus the ping waits.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (await _serviceListener.PingAsync(1000))
            {
                return true;
            }

            if (attempt < 2)
            {
                await Task.Delay(1_000);
            }
        }

        Log.Warn("Failed to ping UI - restarting service listener");
        // The restart happens here, so the caller receives false and does not raise the ready
        // event.
        RestartServiceListener();
        return false;
    }


    /// <summary>
    /// Safe to call with or without an existing listener; the old one is detached before the new
    /// one is wired in and started.
    /// </summary>
    public void RestartServiceListener()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
        }

        _serviceListener = _serviceListenerFactory.CreateServiceListener();
        _serviceListener.OnShutdown += ShutdownBusinessLogic;
        _serviceListener.Start();
    }

    /// <summary>
    /// The logic must be ready before the listener starts, because the listener's shutdown handler
    /// acts on it.
    /// </summary>
    public async Task RunUntilExit()
    {
        await StartBusinessLogic().ConfigureAwait(false);
        RestartServiceListener();
        await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
    }
}
