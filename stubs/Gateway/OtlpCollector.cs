/*
 * Runs a loopback web host whose port is read back from its first URL; each POST to /v1/traces is
 * printed, queued in Traces and answered 200.
 */
using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GatewayStandIn;

/// <summary>
/// The stand-in for the collector behind a gateway: plain OTLP/HTTP on 127.0.0.1, where
/// POST /v1/traces keeps each JSON body it receives and answers 200.
/// </summary>
public sealed class OtlpCollector : IAsyncDisposable
{
    private readonly WebApplication _app;

    private OtlpCollector(WebApplication app) => _app = app;

    public int Port { get; private set; }

    public ConcurrentQueue<string> Traces { get; } = new();

    public static async Task<OtlpCollector> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        var collector = new OtlpCollector(builder.Build());
        collector._app.MapPost("/v1/traces", async (HttpRequest request) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            Console.WriteLine($"OTLP traces: {body}");
            collector.Traces.Enqueue(body);
            return Results.Ok();
        });
        await collector._app.StartAsync();
        collector.Port = new Uri(collector._app.Urls.First()).Port;
        return collector;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
