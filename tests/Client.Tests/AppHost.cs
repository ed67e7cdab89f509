/*
 * Starts the app on a free loopback port over a new temporary data directory and drives it as the
 * UI would, over newline-delimited JSON-RPC. A single read loop per UiClient sorts each incoming
 * line: a ping is answered or dropped, any other message with a method is kept as a notification,
 * and anything else completes the pending call with the same id. Tests wait on the kept
 * notifications with StateAsync. Disposal ends the host before removing its directory.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Client.App;
using Shared.Client.Logic.Components.Ui;

namespace Client.Tests;

/// <summary>
/// The UI host as Program joins it, on a free loopback port over a new data directory.
/// </summary>
public sealed class AppHost : IAsyncDisposable
{
    private readonly List<UiClient> _clients = [];

    public AppHost()
    {
        DataDirectory = Directory.CreateTempSubdirectory("client-app-test-").FullName;
        UiPort = ServiceHost.FreePort();
        App = Shared.Program.CreateApp(DataDirectory, UiPort, out var statusProvider);
        StatusProvider = statusProvider;
        // Started without awaiting, so the host keeps running while the test talks to it; disposal
        // waits on this task.
        Run = App.RunUntilExit();
    }

    public string DataDirectory { get; }
    public int UiPort { get; }
    public App App { get; }
    public StatusProvider StatusProvider { get; }

    /// <summary>
    /// Ends when the host has stopped.
    /// </summary>
    public Task Run { get; }

    public async Task<UiClient> ConnectAsync(bool answerPings = true)
    {
        var client = new TcpClient();
        // Tried again while the host has not started listening yet: a SocketException counts as
        // not ready, and the connect is only attempted again while the client is still
        // unconnected.
        await ServiceHost.EventuallyAsync(async () =>
        {
            try
            {
                if (!client.Connected)
                {
                    await client.ConnectAsync(IPAddress.Loopback, UiPort);
                }

                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        });
        var ui = new UiClient(client, answerPings);
        _clients.Add(ui);
        return ui;
    }

    /// <summary>
    /// A UI that is ready and has added the profile link, once its credentials sign-in is asked.
    /// </summary>
    public async Task<UiClient> ReadyWithProfileAsync(string profileLink, string loginKind = "CredentialsLoginAction")
    {
        var ui = await ConnectAsync();
        await ui.ResultAsync("readyAsync", true);
        await ui.ResultAsync("setProvidedUrlAsync", profileLink);
        // Ready once the state offers an action whose Kind equals loginKind.
        await ui.StateAsync(s => UiClient.Action(s, loginKind) != null);
        return ui;
    }

    public async ValueTask DisposeAsync()
    {
        // Shutdown lets Run end; if it has not ended within 20 seconds, WaitAsync throws a
        // TimeoutException and none of the later steps run.
        StatusProvider.Shutdown();
        await Run.WaitAsync(TimeSpan.FromSeconds(20));
        await App.DisposeAsync();
        _clients.ForEach(client => client.Dispose());
        Shared.Debug.Log.FilePath = null;
        Directory.Delete(DataDirectory, true);
    }
}

/// <summary>
/// Plays the UI: answers the host's ping when told to, keeps what the host pushes, and calls the host.
/// </summary>
public sealed class UiClient : IDisposable
{
    private readonly TcpClient _client;
    private readonly StreamWriter _writer;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> _answers = new();
    private int _nextId;

    public UiClient(TcpClient client, bool answerPings)
    {
        _client = client;
        // UTF8Encoding(false) writes no byte order mark, so the first line starts with the JSON
        // itself; AutoFlush sends each line as soon as it is written.
        _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
        // Runs until the host closes the stream; nothing awaits it.
        _ = ReadAsync(new StreamReader(client.GetStream()), answerPings);
    }

    public ConcurrentQueue<(string Method, JsonArray Params)> Notifications { get; } = new();

    /// <summary>
    /// The first parameter of the latest sendCurrentState notification; null until one has arrived.
    /// </summary>
    public JsonNode? State => Notifications.LastOrDefault(n => n.Method == "sendCurrentState").Params?[0];

    /// <summary>
    /// The state's pending action of the kind.
    /// </summary>
    public static JsonNode? Action(JsonNode state, string kind) =>
        state["Actions"]!.AsArray().FirstOrDefault(action => (string?)action!["Kind"] == kind);

    public async Task<JsonNode> CallAsync(string method, params object?[] parameters)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Registered before the request goes out, so an answer that comes back at once still finds
        // it. Continuations run asynchronously, so the test's code does not run on the read loop.
        var answer = _answers[id] = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        await SendAsync(new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method,
            ["params"] = new JsonArray(parameters.Select(p => p == null ? null : JsonValue.Create(p)).ToArray<JsonNode?>())
        });
        // Throws a TimeoutException when no answer arrives within 30 seconds.
        return await answer.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async Task<JsonNode?> ResultAsync(string method, params object?[] parameters)
    {
        var answer = await CallAsync(method, parameters);
        // A call fails the test when its answer has an error member; the result returned may be
        // null.
        Assert.Null(answer["error"]);
        return answer["result"];
    }

    /// <summary>
    /// Waits until a state pushed satisfies the condition, and returns that state.
    /// </summary>
    public async Task<JsonNode> StateAsync(Func<JsonNode, bool> condition, int seconds = 20)
    {
        JsonNode? held = null;
        // Once a matching state has been caught, held keeps it, so the state returned is the one
        // that met the condition and not a later one.
        await ServiceHost.EventuallyAsync(() => Task.FromResult((held ??= State is { } state && condition(state) ? state : null) != null), seconds);
        return held!;
    }

    /// <summary>
    /// Plays the browser: the user signs in at the count-th link sent to the UI, and the client's
    /// link that the identity provider's page leads to is handed back.
    /// </summary>
    public async Task FollowSamlLinkAsync(int count, string username, string password)
    {
        // Waits until exactly count links have been sent, then uses the newest one.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(Notifications.Count(n => n.Method == "sendSamlLink") == count));
        var link = (string)Notifications.Last(n => n.Method == "sendSamlLink").Params[0]!;
        // Redirects are not followed, so the identity provider's Location header can be read from
        // the first response; any server certificate is accepted.
        using var browser = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });
        var clientLink = (await browser.GetAsync($"{link}&username={username}&password={password}")).Headers.Location!.ToString();
        await ResultAsync("setMimeUrlAsync", clientLink, true);
    }

    private async Task SendAsync(JsonNode message)
    {
        await _writer.WriteLineAsync(message.ToJsonString());
    }

    private async Task ReadAsync(StreamReader reader, bool answerPings)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            var message = JsonNode.Parse(line)!;
            // The host's pings get result true only when answerPings is set; otherwise they go
            // unanswered.
            if ((string?)message["method"] == "ping")
            {
                if (answerPings)
                {
                    await SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = message["id"]!.DeepClone(), ["result"] = true });
                }
            }
            else if (message["method"] is { } method)
            {
                Notifications.Enqueue(((string)method!, message["params"]?.AsArray() ?? []));
            }
            else if (_answers.TryRemove((int)message["id"]!, out var answer))
            {
                answer.TrySetResult(message);
            }
        }
    }

    public void Dispose() => _client.Dispose();
}
