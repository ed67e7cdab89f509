/*
 * Accepts loopback TLS clients, each on its own task, requiring a client certificate that chains
 * to the controller's CA, and keeps live tunnels in a dictionary that PushAsync and
 * DropConnections walk. Each GatewayConnection waits up to 500 ms for a first read and answers a
 * CONNECT head with 200, then sends Ready, pings every 10 seconds and parses packets from one
 * buffer. Every 0xfa packet is queued in Received; Ping gets Pong and JsonRpc goes through
 * ControlChannel. A semaphore keeps timer pings and replies from interleaving. DisposeAsync stops
 * listening and drops tunnels before awaiting the accept loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ControllerStandIn;

namespace GatewayStandIn;

/// <summary>
/// The stand-in gateway: TLS on 127.0.0.1 with a certificate from the controller's CA, the
/// client's certificate checked against that CA. After an optional "CONNECT host:port HTTP/1.1"
/// it sends READY and then speaks packets: 0xfa, subtype, 16-bit big-endian length, payload.
/// It answers PING with PONG, pings the client, and lets its owner push packets.
/// </summary>
public sealed class GatewayServer : IAsyncDisposable
{
    public const byte Control = 0xfa;
    public const byte Ready = 0, Ping = 2, Pong = 3, Routes = 5, JsonRpc = 7, AppHealth = 9, ExcludedRoutes = 10;

    private readonly CertificateAuthority _ca;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<GatewayConnection, bool> _connections = new();
    private readonly ControlChannel _controlChannel;
    private readonly Task _accepting;

    private GatewayServer(CertificateAuthority ca, int port)
    {
        _ca = ca;
        _certificate = ca.IssueServerCertificate();
        _controlChannel = new ControlChannel(ca);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Collector = OtlpCollector.StartAsync().GetAwaiter().GetResult();
        _accepting = AcceptAsync();
    }

    public int Port { get; }

    /// <summary>
    /// The trace collector a client learns of through the otel-config push.
    /// </summary>
    public OtlpCollector Collector { get; }

    /// <summary>
    /// Control packets the clients sent, subtype and payload, in order.
    /// </summary>
    public ConcurrentQueue<(byte Subtype, byte[] Payload)> Received { get; } = new();

    public int ConnectionCount => _connections.Count;

    /// <summary>
    /// The users whose control channel login was accepted, in order.
    /// </summary>
    public ConcurrentQueue<string> Logins => _controlChannel.Logins;

    public ConcurrentQueue<string> UnreachableSites => _controlChannel.UnreachableSites;

    public ConcurrentQueue<string> Claims => _controlChannel.Claims;

    /// <summary>
    /// Calls a method of every client's control channel (a JSON-RPC notification).
    /// </summary>
    public Task PushMethodAsync(string method, System.Text.Json.Nodes.JsonNode parameters) =>
        PushAsync(JsonRpc, ControlChannel.Notification(method, parameters));

    /// <summary>
    /// A gateway whose certificate comes from the CA in the controller's data directory.
    /// </summary>
    public static GatewayServer Start(string controllerDataDirectory, int port = 0) =>
        new(CertificateAuthority.LoadOrCreate(controllerDataDirectory, "ca"), port);

    /// <summary>
    /// Sends a control packet to every client.
    /// </summary>
    public async Task PushAsync(byte subtype, byte[] payload)
    {
        foreach (var connection in _connections.Keys)
        {
            await connection.SendAsync(subtype, payload).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops every tunnel, as a gateway that restarts.
    /// </summary>
    public void DropConnections()
    {
        foreach (var connection in _connections.Keys)
        {
            connection.Dispose();
        }
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var ssl = new SslStream(client.GetStream(), false, ValidateClient);
        GatewayConnection? connection = null;
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                ClientCertificateRequired = true,
                RemoteCertificateValidationCallback = ValidateClient
            }).ConfigureAwait(false);
            Console.WriteLine($"Client '{ssl.RemoteCertificate?.Subject}' connected.");
            connection = new GatewayConnection(ssl, client);
            _connections[connection] = true;
            await connection.RunAsync(Received, _controlChannel, _stop.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException or ObjectDisposedException)
        {
            Console.WriteLine($"Connection ended: {e.Message}");
        }
        finally
        {
            if (connection != null)
            {
                _connections.TryRemove(connection, out _);
                connection.Dispose();
                Console.WriteLine("Client disconnected.");
            }

            client.Dispose();
        }
    }

    /// <summary>
    /// Only clients with a certificate from the controller's CA are let in.
    /// </summary>
    private bool ValidateClient(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (certificate == null)
        {
            return false;
        }

        using var customChain = new X509Chain();
        customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        customChain.ChainPolicy.CustomTrustStore.Add(_ca.Certificate);
        customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return customChain.Build(X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()));
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        _listener.Stop();
        DropConnections();
        await _accepting.ConfigureAwait(false);
        await Collector.DisposeAsync().ConfigureAwait(false);
        _certificate.Dispose();
        _ca.Dispose();
    }
}

/// <summary>
/// One client's tunnel.
/// </summary>
public sealed class GatewayConnection(SslStream ssl, TcpClient client) : IDisposable
{
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(10);
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public async Task RunAsync(ConcurrentQueue<(byte, byte[])> received, ControlChannel controlChannel, CancellationToken stop)
    {
        var buffer = new byte[70000];
        var used = 0;
        // The client sends CONNECT at once when it sends one at all.
        var firstRead = ssl.ReadAsync(buffer, 0, buffer.Length, stop);
        if (await Task.WhenAny(firstRead, Task.Delay(500, stop)).ConfigureAwait(false) == firstRead)
        {
            used = await firstRead.ConfigureAwait(false);
            used = await AnswerConnectAsync(buffer, used, stop).ConfigureAwait(false);
            firstRead = null;
        }

        await SendAsync(GatewayServer.Ready, []).ConfigureAwait(false);
        using var pinging = new Timer(_ => _ = SendAsync(GatewayServer.Ping, [1, 2, 3, 4]), null, PingInterval, PingInterval);
        while (!stop.IsCancellationRequested)
        {
            var n = firstRead != null ? await firstRead.ConfigureAwait(false) : await ssl.ReadAsync(buffer.AsMemory(used), stop).ConfigureAwait(false);
            firstRead = null;
            if (n <= 0)
            {
                return;
            }

            used += n;
            while (used >= 4)
            {
                var length = 4 + (buffer[2] << 8 | buffer[3]);
                if (buffer[0] != GatewayServer.Control)
                {
                    used = 0;
                    break;
                }

                if (used < length)
                {
                    break;
                }

                var payload = buffer[4..length];
                received.Enqueue((buffer[1], payload));
                if (buffer[1] == GatewayServer.Ping)
                {
                    await SendAsync(GatewayServer.Pong, payload).ConfigureAwait(false);
                }
                else if (buffer[1] == GatewayServer.JsonRpc && controlChannel.Answer(payload) is { } answer)
                {
                    await SendAsync(GatewayServer.JsonRpc, answer).ConfigureAwait(false);
                }

                Array.Copy(buffer, length, buffer, 0, used - length);
                used -= length;
            }
        }
    }

    /// <summary>
    /// Reads the CONNECT request's head and answers 200; what follows it stays in the buffer.
    /// </summary>
    private async Task<int> AnswerConnectAsync(byte[] buffer, int used, CancellationToken stop)
    {
        if (used == 0 || buffer[0] != (byte)'C')
        {
            return used;
        }

        int end;
        while ((end = Encoding.ASCII.GetString(buffer, 0, used).IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
        {
            used += await ssl.ReadAsync(buffer.AsMemory(used), stop).ConfigureAwait(false);
        }

        Console.WriteLine($"Tunnel request: {Encoding.ASCII.GetString(buffer, 0, end).Split("\r\n")[0]}");
        await ssl.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray(), stop).ConfigureAwait(false);
        var rest = used - end - 4;
        Array.Copy(buffer, end + 4, buffer, 0, rest);
        return rest;
    }

    public async Task SendAsync(byte subtype, byte[] payload)
    {
        var packet = new byte[4 + payload.Length];
        packet[0] = GatewayServer.Control;
        packet[1] = subtype;
        packet[2] = (byte)(payload.Length >> 8);
        packet[3] = (byte)payload.Length;
        payload.CopyTo(packet, 4);
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await ssl.WriteAsync(packet).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            Console.WriteLine($"Send failed: {e.Message}");
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public void Dispose()
    {
        client.Dispose();
    }
}
