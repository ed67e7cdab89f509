/*
 * Gives SocketListener a TCP socket bound to the IPv4 loopback address at the configured port, so
 * only processes on the same machine can connect. With reuseAddress set it enables address reuse;
 * otherwise, on Windows only, it requests exclusive use of the address.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Shared.Ssl.Server;

public class TcpSocketListener : SocketListener
{
    private readonly int _port;
    private readonly bool _reuseAddress;

    public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true, bool reuseAddress = true) : base(name, quitOnConnectionLost)
    {
        _port = port;
        _reuseAddress = reuseAddress;
    }

    protected override Socket CreateListenerSocket()
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        if (_reuseAddress)
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            socket.ExclusiveAddressUse = true;
        }

        socket.Bind(new IPEndPoint(IPAddress.Loopback, _port));
        return socket;
    }
}
