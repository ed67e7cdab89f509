/*
 * Keeps the open JSON-RPC connections of a communication server. Each connection the server opens
 * is turned into a JsonRpc by the supplied factory and added to a locked list. When that
 * connection disconnects it is removed from the list and OnDisconnected runs. The server listens
 * only after Start is called, and Dispose unhooks and disposes the server and then every tracked
 * connection.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Headless;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service;

/// <summary>
/// Accepts connections, configurators' or the UI's, and serves each until it closes.
/// </summary>
public class ServiceListener : IDisposable
{
    private readonly ICommunicationServer _server;
    private readonly Func<ICommunication, JsonRpc> _createConnection;
    private readonly string _name;
    /// <summary>
    /// Every read and write of this list locks the list itself.
    /// </summary>
    private readonly List<JsonRpc> _connections = [];

    public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory,
        HeadlessConnectionFactory connectionFactory, string? workingDirectory)
        : this(communicationServerFactory.CreateCommunicationServer(workingDirectory), connectionFactory.CreateConnection, "Configurator")
    {
    }

    protected ServiceListener(ICommunicationServer server, Func<ICommunication, JsonRpc> createConnection, string name)
    {
        _createConnection = createConnection;
        _name = name;
        _server = server;
        _server.OnConnectionOpen += HandleConnectionOpen;
    }

    protected List<JsonRpc> Connections
    {
        get
        {
            lock (_connections)
            {
                // A copy is returned so callers can iterate it without holding the lock while
                // connections open and close.
                return _connections.ToList();
            }
        }
    }

    /// <summary>
    /// Raised when a connection has closed.
    /// </summary>
    protected virtual void OnDisconnected()
    {
    }

    public void Start()
    {
        _server.Start();
    }

    private void HandleConnectionOpen(ICommunication communication)
    {
        Log.Debug($"{_name} connected");
        var connection = _createConnection(communication);
        lock (_connections)
        {
            _connections.Add(connection);
        }

        // The handler captures this one connection, so each disconnect removes only itself.
        // OnDisconnected runs after the lock is released.
        connection.Disconnected += (_, _) =>
        {
            Log.Debug($"{_name} disconnected");
            lock (_connections)
            {
                _connections.Remove(connection);
            }

            OnDisconnected();
        };
    }

    public virtual void Dispose()
    {
        _server.OnConnectionOpen -= HandleConnectionOpen;
        _server.Dispose();
        lock (_connections)
        {
            // Iterates a copy so the list may change while connections are disposed, as the
            // Disconnected handler's removal does.
            foreach (var connection in _connections.ToList())
            {
                connection.Dispose();
            }

            _connections.Clear();
        }
    }
}
