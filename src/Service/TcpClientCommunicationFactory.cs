using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Shared.Ssl;

namespace Shared.Service;

/// <summary>
/// Connects to the TUN driver process on a loopback TCP port.
/// </summary>
public class TcpClientCommunicationFactory(int port) : ITextCommunicationFactory
{
    public ICommunication Create() => new SocketCommunication(new Uri($"tcp://127.0.0.1:{port}"), null, "VPN driver");
}
