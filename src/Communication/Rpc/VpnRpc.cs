/*
 * Holds the current JSON-RPC connection to the VPN driver in _jsonRpc. ConnectAsync opens a
 * communication from the factory and attaches target to serve the driver's incoming calls.
 * Notifications and requests go through Rpc, which throws IOException while no connection is held.
 * OnDisconnected fires only when the connection that drops is still the current one.
 */
using Shared.Service.Interfaces;
using Shared.Utility.Rpc;
using StreamJsonRpc;

namespace Shared.Communication.Rpc;

/// <summary>
/// A JSON-RPC link to the VPN driver process: the target serves what the driver calls.
/// </summary>
public class VpnRpc(object target, ITextCommunicationFactory communicationFactory)
{
    private JsonRpc? _jsonRpc;

    public event Action? OnDisconnected;

    private JsonRpc Rpc => _jsonRpc ?? throw new IOException("Not connected to the VPN driver.");

    /// <exception cref="IOException">The driver cannot be reached.</exception>
    public async Task ConnectAsync()
    {
        var communication = communicationFactory.Create();
        try
        {
            await communication.ConnectAsync().ConfigureAwait(false);
        }
        catch (Exception e) when (e is System.Net.Sockets.SocketException or IOException)
        {
            communication.Dispose();
            throw new IOException(e.Message, e);
        }

        var jsonRpc = CommunicationStream.Attach(communication, target);
        jsonRpc.Disconnected += (_, _) =>
        {
            // The field is cleared only if it still holds this connection, so a drop after
            // CloseAsync or after a later connect raises no event.
            if (Interlocked.CompareExchange(ref _jsonRpc, null, jsonRpc) == jsonRpc)
            {
                OnDisconnected?.Invoke();
            }
        };
        _jsonRpc = jsonRpc;
    }

    public Task CloseAsync()
    {
        // The field is cleared before Dispose, so the Disconnected handler finds no match and
        // stays silent.
        Interlocked.Exchange(ref _jsonRpc, null)?.Dispose();
        return Task.CompletedTask;
    }

    public Task NotificationAsync(string method, object? argument) => Rpc.NotifyWithParameterObjectAsync(method, argument);

    public async Task RequestAsync(string method, object? argument, int? timeoutMilliseconds)
    {
        // Without a timeout the token never cancels, and the call waits for the driver's answer.
        using var timeout = timeoutMilliseconds is { } milliseconds ? new CancellationTokenSource(milliseconds) : new CancellationTokenSource();
        await Rpc.InvokeWithParameterObjectAsync(method, argument, timeout.Token).ConfigureAwait(false);
    }

    public Task<T> RequestAsync<T>(string method, object[] arguments) => Rpc.InvokeAsync<T>(method, arguments);
}
