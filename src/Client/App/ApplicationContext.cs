/*
 * ApplicationContext is the base that takes the business logic, OS information and telemetry
 * bootstrapper from a LogicFactory. StartBusinessLogic waits for the logic to be ready, logs
 * details about the process and host, enables shim logging, and then runs StartAsync on the thread
 * pool. It keeps the task that StartAsync returns so that WaitForBusinessLogicThreadAsync can
 * await it later. An interlocked flag makes sure DisposeAsyncCore runs at most once, and derived
 * classes extend that method to add their own cleanup.
 */
using System.Net;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Ssl;
using Shared.Telemetry;
using Shared.Utility;
using static Shared.FIDO2.Fido2Wrapper;

namespace Shared.Client.App;

public class ApplicationContext : IAsyncDisposable
{
    private readonly BusinessLogic _businessLogic;
    private readonly Os _osInformation;
    private readonly TelemetryBootstrapper _telemetryBootstrapper;
    private Task? _businessLogicTask;
    /// <summary>
    /// Set to 1 by the first DisposeAsync call; 0 means not yet disposed.
    /// </summary>
    private int _disposed;

    protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
    {
        // waitForReady is passed to the factory; ServiceApp passes false.
        _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
        _osInformation = logicFactory.OsInformation;
        _telemetryBootstrapper = logicFactory.TelemetryBootstrapper;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await DisposeAsyncCore().ConfigureAwait(false);
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        _businessLogic.Shutdown();
        await _businessLogic.DisposeAsync().ConfigureAwait(false);
        _telemetryBootstrapper.Dispose();
    }

    protected void ShutdownBusinessLogic()
    {
        Log.Debug("Shutdown business logic");
        _businessLogic.Shutdown();
    }

    protected async Task StartBusinessLogic()
    {
        // Waits here before anything is logged or started.
        await _businessLogic.WaitForReady();

        Log.Info("Process starting.");
        Log.Info("Running as user '" + Environment.UserName + "'.");
        Log.Info($"Client Version: {Shared.Utility.Version.ApplicationVersion.Current().Version}");
        Log.Info($"OS Information: {_osInformation?.Name} {_osInformation?.Version}");
        Log.Info($"Runtime Version: {Environment.Version}");
        Log.Info("Hostname: " + Environment.MachineName);
        Log.Info("DNS Hostname: " + Dns.GetHostName());
        SetShimLogging();
        Log.Info("Using: " + SslWrapper.shim_get_ssl_version());

        // The task is stored before the method returns, so WaitForBusinessLogicThreadAsync only
        // has something to await after StartBusinessLogic has run.
        _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());
        Log.Debug("BusinessLogic Thread ended");
    }

    /// <summary>
    /// Holding the delegates in static fields keeps them reachable for as long as native code may
    /// call them.
    /// </summary>
    private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
    private static readonly LogCallback ShimFido2LogCallback = LogFunction;

    private static void SetShimLogging()
    {
        // The callbacks are attached only when the log level is at or below API; otherwise shim
        // output is not forwarded.
        if (Log.Level > EventLevel.API)
        {
            return;
        }

        SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
        shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2ShimLogLevel.Level2);
    }

    private static void LogFunction(string text)
    {
        Log.Debug($"SHIM: '{text}'");
    }

    protected async Task WaitForBusinessLogicThreadAsync()
    {
        Log.Debug("Waiting for logic thread to end");
        // Returns at once if StartBusinessLogic never ran.
        if (_businessLogicTask == null)
        {
            return;
        }

        await _businessLogicTask.ConfigureAwait(false);
        Log.Debug("Logic thread ended");
    }
}
