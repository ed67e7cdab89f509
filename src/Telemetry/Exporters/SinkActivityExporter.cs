using System.Diagnostics;
using OpenTelemetry;

namespace Shared.Telemetry.Exporters;

/// <summary>
/// An OpenTelemetry trace exporter that forwards the finished activities of each batch to an
/// <see cref="ITelemetryDataSink"/>.
/// </summary>
public sealed class SinkActivityExporter : BaseExporter<Activity>
{
    private readonly ITelemetryDataSink _sink;

    /// <summary>
    /// Initializes a new instance of the <see cref="SinkActivityExporter"/> class.
    /// </summary>
    /// <param name="sink">The sink receiving the exported activities.</param>
    public SinkActivityExporter(ITelemetryDataSink sink)
    {
        this._sink = sink;
    }

    /// <inheritdoc />
    public override ExportResult Export(in Batch<Activity> batch)
    {
        // The batch is only valid during this call, so its activities are copied into a list the
        // sink may keep afterwards.
        var activities = new List<Activity>();
        foreach (Activity activity in batch)
        {
            activities.Add(activity);
        }

        this._sink.OnActivitiesExported(activities);
        // Success is reported whatever the sink does with the activities.
        return ExportResult.Success;
    }
}
