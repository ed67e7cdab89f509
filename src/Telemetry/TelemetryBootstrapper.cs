using System.Diagnostics;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using Shared.Telemetry.Exporters;
using Shared.Telemetry.Uplink;
using Shared.Utility.Version;

namespace Shared.Telemetry;

/// <summary>
/// Owns the source the client's traces start from, and exports what it records to the collectors
/// the gateways name, through a spool in the given directory while none can be reached.
/// </summary>
public sealed class TelemetryBootstrapper : IDisposable
{
    public const string SourceName = "Shared.Client";

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly TunnelOtlpUplinkSink _sink;
    private readonly TracerProvider _tracerProvider;
    private readonly MeterProvider _meterProvider;

    public TelemetryBootstrapper(string spoolDirectory)
    {
        _sink = new TunnelOtlpUplinkSink(() => CollectorTargets(), new TelemetrySpool(spoolDirectory), _httpClient);
        _tracerProvider = Sdk.CreateTracerProviderBuilder().AddSource(SourceName)
            .AddProcessor(new BatchActivityExportProcessor(new SinkActivityExporter(_sink))).Build();
        _meterProvider = Sdk.CreateMeterProviderBuilder().AddMeter(SourceName)
            .AddReader(new PeriodicExportingMetricReader(new SinkMetricExporter(_sink))).Build();
    }

    public ActivitySource ActivitySource { get; } = new(SourceName, ApplicationVersion.Current().Version);

    /// <summary>
    /// The collectors the current session's gateways named.
    /// </summary>
    public Func<IList<OtlpCollectorTarget>> CollectorTargets { get; set; } = () => [];

    public void Dispose()
    {
        ActivitySource.Dispose();
        _tracerProvider.Dispose();
        _meterProvider.Dispose();
        _sink.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _httpClient.Dispose();
    }
}
