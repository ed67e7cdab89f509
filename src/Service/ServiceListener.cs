using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Headless;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service;

/// <summary>
/// Accepts configurator connections and serves each until it closes.
/// </summary>
public class ServiceListener : IDisposable
{
    private readonly ICommunicationServer _server;
    private readonly HeadlessConnectionFactory _connectionFactory;
    private readonly List<JsonRpc> _connections = [];

    public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory,
        HeadlessConnectionFactory connectionFactory, string? workingDirectory)
    {
        _connectionFactory = connectionFactory;
        _server = communicationServerFactory.CreateCommunicationServer(workingDirectory);
        _server.OnConnectionOpen += HandleConnectionOpen;
    }

    public void Start()
    {
        _server.Start();
    }

    private void HandleConnectionOpen(ICommunication communication)
    {
        Log.Debug("Configurator connected");
        var connection = _connectionFactory.CreateConnection(communication);
        lock (_connections)
        {
            _connections.Add(connection);
        }

        connection.Disconnected += (_, _) =>
        {
            Log.Debug("Configurator disconnected");
            lock (_connections)
            {
                _connections.Remove(connection);
            }
        };
    }

    public void Dispose()
    {
        _server.OnConnectionOpen -= HandleConnectionOpen;
        _server.Dispose();
        lock (_connections)
        {
            foreach (var connection in _connections)
            {
                connection.Dispose();
            }

            _connections.Clear();
        }
    }
}
