using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Service;

/// <summary>
/// Configurators connect on a loopback TCP port, as many and as often as they like.
/// </summary>
public class TcpServerCommunicationFactory(int port) : IServiceServerCommunicationFactory
{
    public ICommunicationServer CreateCommunicationServer(string? workingDirectory)
    {
        return new TcpSocketListener(port, "configurator", quitOnConnectionLost: false);
    }
}
