using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests;

/// <summary>
/// The headless service as Program joins it, on a free loopback port over a new data directory.
/// </summary>
public sealed class ServiceHost : IAsyncDisposable
{
    public const string ValidLink =
        "https://127.0.0.1:8443/?idp=local&fingerprint=a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90";

    private readonly ServiceApp _service;

    private readonly bool _ownsDataDirectory;

    /// <summary>
    /// A new data directory, removed at the end, or one that a test keeps across services; the
    /// proxy driver, or the TUN driver on its port; the machine's resolver file, or another.
    /// </summary>
    public ServiceHost(string? dataDirectory = null, int? tunDriverPort = null, string resolvConf = "/etc/resolv.conf")
    {
        _ownsDataDirectory = dataDirectory == null;
        DataDirectory = dataDirectory ?? Directory.CreateTempSubdirectory("client-test-").FullName;
        Port = FreePort();
        _service = Shared.Program.CreateService(DataDirectory, Port, PlatformTools, out var statusProvider, tunDriverPort,
            new Shared.Client.DeviceClaims.Interfaces.LinuxSystemInformationProvider(resolvConf));
        StatusProvider = statusProvider;
        _service.StartServiceAsync().GetAwaiter().GetResult();
    }

    public string DataDirectory { get; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public int Port { get; }

    public AlwaysOnHeadlessPlatformTools PlatformTools { get; } = new();

    public StatusProvider StatusProvider { get; }

    /// <summary>
    /// Sends one JSON-RPC request line, as a configurator does, and returns the answer.
    /// </summary>
    public async Task<JsonNode> CallAsync(string method, object? parameters = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, Port);
        await using var stream = client.GetStream();
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method };
        if (parameters != null)
        {
            request["params"] = JsonSerializer.SerializeToNode(parameters);
        }

        await stream.WriteAsync(Encoding.UTF8.GetBytes(request.ToJsonString() + "\n"));
        using var reader = new StreamReader(stream);
        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20));
        return JsonNode.Parse(line!)!;
    }

    public async Task<JsonNode> ResultAsync(string method, object? parameters = null)
    {
        var answer = await CallAsync(method, parameters);
        Assert.Null(answer["error"]);
        return answer["result"]!;
    }

    /// <summary>
    /// Polls until the condition holds, for what the business loop does on its own time.
    /// </summary>
    public static async Task EventuallyAsync(Func<Task<bool>> condition, int seconds = 10)
    {
        var held = await condition();
        for (var i = 0; i < seconds * 10 && !held; i++)
        {
            await Task.Delay(100);
            held = await condition();
        }

        Assert.True(held);
    }

    public async Task<string?> StatusAsync(string field) => (string?)(await ResultAsync("get-status"))[field];

    public async ValueTask DisposeAsync()
    {
        await _service.DisposeAsync();
        // Work still finishing in the background logs to standard error only, not into a data
        // directory that is being removed.
        Shared.Debug.Log.FilePath = null;
        if (_ownsDataDirectory)
        {
            Directory.Delete(DataDirectory, true);
        }
    }
}
