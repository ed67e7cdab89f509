/*
 * Checks that traces exported while the only collector target is unreachable stay in a spool
 * directory, one file per export. It then checks that a new sink over the same directory delivers
 * them to a live collector in export order and leaves the directory empty.
 */
using System.Diagnostics;
using GatewayStandIn;
using Shared.Telemetry.Uplink;

namespace Client.Tests;

/// <summary>
/// Traces wait in the spool while no collector answers, and reach one once it does.
/// </summary>
public sealed class TelemetryTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary spool, which Dispose deletes recursively.
    /// </summary>
    private readonly string _spool = Directory.CreateTempSubdirectory("spool-test-").FullName;

    public void Dispose() => Directory.Delete(_spool, true);

    [Fact]
    public async Task TracesKeptWhileNoCollectorAnswersAreDeliveredOldestFirstAfterARestart()
    {
        await using var collector = await OtlpCollector.StartAsync();
        using var http = new HttpClient();
        var unreachable = new OtlpCollectorTarget("127.0.0.1", 1);
        Activity Span(string name)
        {
            var span = new Activity(name).Start();
            span.Stop();
            return span;
        }

        var before = new TunnelOtlpUplinkSink(() => [unreachable], new TelemetrySpool(_spool), http);
        before.OnActivitiesExported([Span("first")]);
        before.OnActivitiesExported([Span("second")]);
        await before.FlushNowAsync();
        // The first sink is disposed before the second opens the same spool directory.
        await before.DisposeAsync();
        Assert.Equal(2, Directory.GetFiles(_spool).Length);

        await using var after = new TunnelOtlpUplinkSink(() => [unreachable, new OtlpCollectorTarget("127.0.0.1", collector.Port)],
            new TelemetrySpool(_spool), http);
        await after.FlushNowAsync();

        // Assert.Collection checks count and order together: exactly two bodies, "first" and then
        // "second".
        Assert.Collection(collector.Traces, body => Assert.Contains("\"first\"", body), body => Assert.Contains("\"second\"", body));
        Assert.Empty(Directory.GetFiles(_spool));
    }
}
