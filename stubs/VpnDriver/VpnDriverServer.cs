/*
 * Accepts loopback TCP connections in a background loop that stops on cancellation, disposal or a
 * socket error, and gives each connection its own JsonRpc with a Session as its target; every call
 * a Session takes is added to Calls and printed. PauseAsync reaches only the connections whose
 * JsonRpc is not yet disposed.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using StreamJsonRpc;

namespace VpnDriverStandIn;

/// <summary>
/// The stand-in for the TUN driver process: newline-delimited JSON-RPC on a loopback port. It
/// carries no traffic. It takes hello, deploy, undeploy, disconnect, send-to, setloglevel and
/// log-extra-info, and answers a deploy with a status that shows each deployed site up through
/// its first gateway. It has no tunnels to gateways, so what is sent to them goes nowhere. It can
/// tell its clients that it pauses and resumes.
/// </summary>
public sealed class VpnDriverServer : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentBag<JsonRpc> _clients = [];
    private readonly Task _accepting;

    private VpnDriverServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accepting = AcceptAsync();
    }

    public int Port { get; }

    /// <summary>
    /// The methods the clients called, in order.
    /// </summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    public static VpnDriverServer Start(int port = 0) => new(port);

    /// <summary>
    /// Tells every client that the driver pauses, or resumes.
    /// </summary>
    public async Task PauseAsync(bool pause)
    {
        foreach (var client in _clients.Where(client => !client.IsDisposed))
        {
            await client.NotifyAsync("pause", pause).ConfigureAwait(false);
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

            var stream = client.GetStream();
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
            rpc.AddLocalRpcTarget(new Session(this, rpc));
            rpc.Disconnected += (_, _) => client.Dispose();
            rpc.StartListening();
            _clients.Add(rpc);
            Console.WriteLine("Client connected.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        _listener.Stop();
        foreach (var client in _clients)
        {
            client.Dispose();
        }

        await _accepting.ConfigureAwait(false);
    }

    /// <summary>
    /// One client's link.
    /// </summary>
    private sealed class Session(VpnDriverServer server, JsonRpc rpc)
    {
        private void Called(string method, object? parameter = null)
        {
            server.Calls.Enqueue(method);
            Console.WriteLine(parameter == null ? method : $"{method} {JsonSerializer.Serialize(parameter)}");
        }

        [JsonRpcMethod("hello")]
        public void Hello() => Called("hello");

        [JsonRpcMethod("deploy", UseSingleObjectParameterDeserialization = true)]
        public async Task DeployAsync(JsonObject siteConfig)
        {
            var sites = siteConfig["Sites"]?.AsArray() ?? [];
            Called("deploy", string.Join(", ", sites.Select(site => site?["Name"]?.ToString())));
            var statuses = new JsonObject();
            foreach (var site in sites.OfType<JsonObject>())
            {
                var gateway = site["Gateways"]?.AsArray().FirstOrDefault();
                statuses[site["Name"]!.ToString()] = new JsonObject
                {
                    ["Name"] = site["Name"]?.ToString(),
                    ["Gateway"] = gateway?["id"]?.ToString(),
                    ["Status"] = gateway == null ? "disconnected" : "up"
                };
            }

            await rpc.NotifyWithParameterObjectAsync("status", new JsonObject
            {
                ["sites"] = statuses, ["ip4"] = sites.FirstOrDefault()?["AllocatedIpv4"]?.ToString() ?? "", ["ip6"] = ""
            }).ConfigureAwait(false);
        }

        [JsonRpcMethod("undeploy")]
        public async Task UnDeployAsync()
        {
            Called("undeploy");
            await rpc.NotifyWithParameterObjectAsync("status", new JsonObject { ["sites"] = new JsonObject(), ["ip4"] = "", ["ip6"] = "" })
                .ConfigureAwait(false);
        }

        [JsonRpcMethod("disconnect", UseSingleObjectParameterDeserialization = true)]
        public void Disconnect(JsonObject gateway) => Called("disconnect", gateway);

        [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
        public void SendTo(JsonObject message) => Called("send-to", message["site-id"]?.ToString());

        [JsonRpcMethod("setloglevel")]
        public int SetLogLevel(string level)
        {
            Called("setloglevel", level);
            return 0;
        }

        [JsonRpcMethod("log-extra-info")]
        public void LogExtraInfo() => Called("log-extra-info");
    }
}
