/*
 * Defines the sink that exporters pass finished activities and metrics to, and the immutable
 * records that metrics are copied into. A MetricSnapshot names one metric and its meter and holds
 * its points. Each point carries its time window, its tags and nullable sum, gauge and histogram
 * values.
 */
namespace Shared.Telemetry.Exporters;

/// <summary>
/// Takes what the OpenTelemetry exporters hand on.
/// </summary>
public interface ITelemetryDataSink
{
    void OnActivitiesExported(IReadOnlyList<System.Diagnostics.Activity> activities);

    void OnMetricsExported(IReadOnlyList<MetricSnapshot> metrics);
}

public record MetricSnapshot(
    string Name,
    string? Description,
    string? Unit,
    string MeterName,
    string? MeterVersion,
    string MetricType,
    IReadOnlyList<MetricPointSnapshot> Points);

public record MetricPointSnapshot(
    DateTimeOffset StartTime,
    DateTimeOffset EndTime,
    IReadOnlyDictionary<string, object?> Tags,
    long? SumLong,
    double? SumDouble,
    long? GaugeLong,
    double? GaugeDouble,
    long? HistogramCount,
    double? HistogramSum,
    double? HistogramMin,
    double? HistogramMax,
    IReadOnlyList<HistogramBucketSnapshot>? Buckets);

public record HistogramBucketSnapshot(double ExplicitBound, long BucketCount);
