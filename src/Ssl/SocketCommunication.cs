/*
 * Wraps a TCP socket so callers can send and receive whole byte arrays, and turns socket errors
 * into IOException. You either pass in a socket, or give a URL and timeout and then call
 * ConnectAsync or Connect. Every send and read first checks that the socket is connected. A short
 * write, a zero-byte read or a SocketException goes through ConnectionLost, which disposes the
 * socket. After that, any later call fails with "Socket is not connected."
 */
using System.Diagnostics;
using Shared.Base.Stream.Interfaces;
using System.Net;
using System.Net.Sockets;

namespace Shared.Ssl;

public class SocketCommunication : ICommunication, IDisposable
{
    /// <summary>
    /// Each read allocates a buffer of this size, so a single Read or ReadAsync returns at most
    /// 16384 bytes and larger messages arrive over several calls.
    /// </summary>
    private const int BufferSize = 16384;
    private readonly string _debugName;
    private readonly Uri _url;
    private readonly int _timeout;
    private Socket _socket;

    public SocketCommunication(Socket socket, string debugName)
    {
        this._socket = socket;
        this._debugName = debugName;
    }

    public SocketCommunication(Socket socket, int? timeout, string debugName) : this(socket, debugName)
    {
        // The timeout is given in seconds: 5 becomes 5000 ms, while null carries through the
        // multiplication and falls back to 10000 ms.
        this._timeout = timeout * 1000 ?? 10000;
    }

    public SocketCommunication(Uri url, int? timeout, string debugName)
    {
        this._url = url;
        this._timeout = timeout * 1000 ?? 10000;
        // The socket is IPv4 TCP only, and SendTimeout uses the same millisecond value that
        // Connect waits on.
        this._socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { SendTimeout = _timeout };
        this._debugName = debugName;
    }

    public Task ConnectAsync(string ipAddress = null)
    {
        // When the object was built from a socket rather than a URL this does nothing. Otherwise
        // the connect runs synchronously, so the returned task is already complete.
        if (_url != null)
        {
            // A given ipAddress replaces the URL host but keeps the URL port.
            Connect(new DnsEndPoint(ipAddress ?? _url.Host, _url.Port));
        }

        return Task.CompletedTask;
    }
    
    public void Connect(EndPoint endPoint)
    {
        if (_socket == null)
        {
            throw new IOException("No socket?");
        }
        if (_socket.Connected)
        {
            throw new InvalidOperationException("There is already existing handle.");
        }
        IAsyncResult result;
        if (endPoint is DnsEndPoint dnsEndPoint)
        {
            // Host and port are passed separately so the socket resolves the name itself.
            result = _socket.BeginConnect(dnsEndPoint.Host, dnsEndPoint.Port, null, null);
        }
        else
        {
            result = _socket.BeginConnect(endPoint, null, null);
        }

        // WaitOne returns true when the connect attempt finished within _timeout ms and false when
        // the wait ran out. Then the socket is closed, which ends the attempt still pending.
        bool completed = result.AsyncWaitHandle.WaitOne(_timeout);
        if (!completed)
        {
            Debug.Log.Debug("Connect [" + _debugName + "]: Connection failed.");
            _socket.Close();
            throw new IOException("Connection failed.");
        }

        try
        {
            // EndConnect rethrows any error from the finished attempt, such as a refused
            // connection, and it is rewrapped so callers only deal with IOException.
            _socket.EndConnect(result);
        }
        catch (SocketException exc)
        {
            Debug.Log.Debug("Connect [" + _debugName + "] Exception: " + exc.Message);
            throw new IOException("Connection failed.", exc);
        }
    }

    public void Dispose()
    {
        // Because _socket is set to null afterwards, a second Dispose does nothing.
        if (_socket != null)
        {
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
                _socket.Close();
            }
            catch
            {
                // Mute this exception, might throw if other side closed connection.
            }
            _socket = null;
        }
    }

    private void CheckConnected()
    {
        // After ConnectionLost or Dispose, _socket is null, so every later send or read fails
        // here.
        if (_socket == null || !_socket.Connected)
        {
            throw new IOException("Socket is not connected.");
        }
    }

    private IOException ConnectionLost(string message)
    {
        // The exception is returned rather than thrown, so call sites write "throw
        // ConnectionLost(...)". The socket is disposed before the caller sees the error.
        Dispose();
        Debug.Log.Debug("Send [" + _debugName + "]: Connection died. " + message);
        return new IOException("Connection lost.");
    }

    public async Task SendAsync(byte[] data)
    {
        CheckConnected();
        try
        {
            int? octetsWritten = _socket != null ? await _socket.SendAsync(new ArraySegment<byte>(data), SocketFlags.None) : null;
            // A partial send, for example 100 of 120 bytes, is treated as a dead connection rather
            // than retried.
            if (octetsWritten != data.Length)
            {
                throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
            }
        }
        catch (SocketException exc)
        {
            throw ConnectionLost(exc.Message);
        }
    }

    public void Send(byte[] data)
    {
        CheckConnected();
        try
        {
            int? octetsWritten = _socket?.Send(data);
            if (octetsWritten != data.Length)
            {
                throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
            }
        }
        catch (SocketException exc)
        {
            throw ConnectionLost(exc.Message);
        }
    }

    public async Task<byte[]> ReadAsync()
    {
        CheckConnected();
        try
        {
            ArraySegment<byte> bufferSegment = new ArraySegment<byte>(new byte[BufferSize]);
            int octetsRead = 0;
            if (_socket != null)
            {
                octetsRead = await _socket.ReceiveAsync(bufferSegment, SocketFlags.None);
            }
            // ReceiveAsync returns 0 when the peer has closed the connection, so this ends the
            // connection.
            if (octetsRead == 0)
            {
                throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
            }
            return bufferSegment.Slice(0, octetsRead).ToArray();
        }
        catch (SocketException exc)
        {
            throw ConnectionLost(exc.Message);
        }
    }

    public byte[] Read(int extraTimeout = 0)
    {
        CheckConnected();
        
        var bufferSegment = new ArraySegment<byte>(new byte[BufferSize]);
        
        try
        {
            // Receive blocks until some data arrives and fills only as much of the buffer as is
            // available.
            int? octetsRead = _socket?.Receive(bufferSegment);
            if (octetsRead == null || octetsRead == 0)
            {
                throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
            }

            // Only the bytes actually received are copied out, for example the first 512 of the
            // 16384.
            var slice = bufferSegment[..octetsRead.Value];

            return slice.ToArray();
        }
        catch (SocketException exc)
        {
            throw ConnectionLost(exc.Message);
        }
    }
}
