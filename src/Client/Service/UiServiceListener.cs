/*
 * Bridges the status provider to the UI. The constructor subscribes twelve handlers to the
 * provider's events and Dispose removes the same twelve. Each handler turns its event into a named
 * JSON-RPC notification and appends it to one shared chain of sends, so notifications reach every
 * connection in call order. PingAsync lets the host check that the UI still answers, and
 * OnDisconnected raises OnShutdown only when quitting on connection loss is enabled.
 */
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service;
using Shared.Ssl.Server;
using Shared.Utility.Rpc;
using StreamJsonRpc;

namespace Shared.Client.Service;

/// <summary>
/// The UI's loopback port: one UI at a time speaks JSON-RPC to EmpowerRpcService, and the same
/// connection carries the host's ping and a notification for each of the status provider's events.
/// Losing the UI asks the host to stop.
/// </summary>
public class UiServiceListener : ServiceListener, IServiceListener
{
    private readonly StatusProvider _statusProvider;
    private readonly object _sendLock = new();
    /// <summary>
    /// Tail of the send chain. Each notification runs only after the previous one finished, and
    /// because ContinueWith runs whatever the earlier task's outcome, one failed send does not stop
    /// the later ones.
    /// </summary>
    private Task _sent = Task.CompletedTask;

    /// <summary>
    /// The factory lambda runs once per accepted connection, so each UI connection gets its own
    /// EmpowerRpcService with a new Guid.
    /// </summary>
    public UiServiceListener(int port, StatusProvider statusProvider)
        : base(new TcpSocketListener(port, "ui", App.App.DefaultQuitOnConnectionLost),
            communication => CommunicationStream.Attach(communication,
                new EmpowerRpcService(statusProvider, new EmpowerIncomingContractLogic(statusProvider), false, Guid.NewGuid())),
            "UI")
    {
        _statusProvider = statusProvider;
        // These subscriptions hold references to this listener, so they must be undone in Dispose
        // or the provider keeps sending through a disposed listener.
        _statusProvider.OnSendCurrentState += SendCurrentState;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnSendToastNotification += SendToastNotification;
        _statusProvider.OnSendUiNavigation += SendUiNavigation;
        _statusProvider.OnSendOsNotification += SendOsNotification;
        _statusProvider.OnSendSamlLink += SendSamlLink;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendRemoteSession += SendRemoteSession;
        _statusProvider.OnSuspendOrResume += SendSuspendOrResume;
        _statusProvider.OnWebStatusUpdated += SendWebStatusUpdated;
        _statusProvider.OnPendingConsumerActionsUpdatedAsync += SendPendingConsumerActionsUpdatedAsync;
        _statusProvider.OnLogout += SendLogout;
    }

    public event Action? OnShutdown;

    /// <summary>
    /// True while no UI has connected yet: the listener is still waiting for it.
    /// </summary>
    public async Task<bool> PingAsync(int timeoutMs)
    {
        // Only the first connection is pinged.
        var connection = Connections.FirstOrDefault();
        if (connection == null)
        {
            return true;
        }

        try
        {
            // WaitAsync stops waiting but does not cancel the call. With timeoutMs 5000 and no
            // answer, a TimeoutException after 5 s makes the result false while the call may still
            // finish later.
            await connection.InvokeAsync("ping").WaitAsync(TimeSpan.FromMilliseconds(timeoutMs)).ConfigureAwait(false);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or ConnectionLostException or RemoteRpcException or ObjectDisposedException)
        {
            Log.Debug($"UI ping failed: {e.Message}");
            return false;
        }
    }

    protected override void OnDisconnected()
    {
        // When quitting on connection loss is off, losing the UI is not logged here and the host
        // keeps running.
        if (App.App.DefaultQuitOnConnectionLost)
        {
            Log.Info("UI connection lost.");
            OnShutdown?.Invoke();
        }
    }

    /// <summary>
    /// Sends in the order of the calls, so the UI's last state is the newest.
    /// </summary>
    private void Notify(string method, params object?[] arguments)
    {
        // The lock keeps appends to _sent from interleaving across threads, so the chain order
        // matches the call order.
        lock (_sendLock)
        {
            foreach (var connection in Connections)
            {
                // Unwrap makes _sent finish only when the send itself finishes, not when it
                // starts. TaskScheduler.Default runs the continuation on the thread pool. All
                // connections share the same arguments array.
                _sent = _sent.ContinueWith(_ => NotifyAsync(connection, method, arguments), TaskScheduler.Default).Unwrap();
            }
        }
    }

    private static async Task NotifyAsync(JsonRpc connection, string method, object?[] arguments)
    {
        try
        {
            await connection.NotifyAsync(method, arguments).ConfigureAwait(false);
        }
        catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException)
        {
            Log.Debug($"UI did not receive '{method}': {e.Message}");
        }
    }

    private void SendCurrentState()
    {
        // Building the snapshot inside the lock, which Notify re-enters on the same thread, keeps
        // a later snapshot from being queued ahead of an earlier one.
        lock (_sendLock)
        {
            Notify("sendCurrentState", CurrentStateContract.FromStatusProvider(_statusProvider));
        }
    }

    private void SendStoredSettings(string? blob) => Notify("sendStoredSettings", blob);
    private void SendToastNotification(bool success, ToastNotificationType type) => Notify("sendToastNotification", success, type.ToString());
    private void SendUiNavigation(UiNavigationType type) => Notify("sendUiNavigation", type.ToString());
    private void SendOsNotification(OsNotificationType type) => Notify("sendOsNotification", type.ToString());
    private void SendSamlLink(string url, Guid? liveAppInstance) => Notify("sendSamlLink", url, liveAppInstance);
    private void SendWeblink(string url) => Notify("sendWeblink", url);
    private void SendRemoteSession(RemoteSessionLaunchInfo info, Guid? liveAppInstance) => Notify("sendRemoteSession", info, liveAppInstance);
    private void SendSuspendOrResume() => Notify("suspendOrResume", _statusProvider.Suspended);
    private void SendWebStatusUpdated() => Notify("webStatusUpdated", _statusProvider.SessionDetailsHandler.SessionDetails);
    private void SendLogout(bool clearCredentials, ErrorMessage? errorMessage) => Notify("logout", clearCredentials, errorMessage?.Message);

    /// <summary>
    /// Returns at once because Notify only queues the send. Delivery is not awaited.
    /// </summary>
    private Task SendPendingConsumerActionsUpdatedAsync()
    {
        lock (_sendLock)
        {
            Notify("pendingConsumerActionsUpdated", CurrentStateContract.FromStatusProvider(_statusProvider).Actions);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribing first stops new sends from being queued. Sends already queued may still meet
    /// disposed connections, and NotifyAsync catches that.
    /// </summary>
    public override void Dispose()
    {
        _statusProvider.OnSendCurrentState -= SendCurrentState;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnSendToastNotification -= SendToastNotification;
        _statusProvider.OnSendUiNavigation -= SendUiNavigation;
        _statusProvider.OnSendOsNotification -= SendOsNotification;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendRemoteSession -= SendRemoteSession;
        _statusProvider.OnSuspendOrResume -= SendSuspendOrResume;
        _statusProvider.OnWebStatusUpdated -= SendWebStatusUpdated;
        _statusProvider.OnPendingConsumerActionsUpdatedAsync -= SendPendingConsumerActionsUpdatedAsync;
        _statusProvider.OnLogout -= SendLogout;
        base.Dispose();
    }
}

/// <summary>
/// Each call builds a new listener subscribed to the same status provider, so any earlier one must
/// be disposed to drop its handlers.
/// </summary>
public class UiServiceListenerFactory(int port, StatusProvider statusProvider) : IServiceListenerFactory
{
    public IServiceListener CreateServiceListener() => new UiServiceListener(port, statusProvider);
}
