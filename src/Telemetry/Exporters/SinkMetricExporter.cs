/*
 * Converts each batch of OpenTelemetry metrics into MetricSnapshot objects and hands them to the
 * sink in one call, always reporting success. Export walks every metric and its points.
 * CreatePointSnapshot copies each point's timestamps, tags and the values that match the metric
 * type into a MetricPointSnapshot, leaving the unrelated value fields null.
 */
using OpenTelemetry;
using OpenTelemetry.Metrics;

namespace Shared.Telemetry.Exporters;

/// <summary>
/// An OpenTelemetry metric exporter that forwards snapshots of exported metrics (and their values) to an
/// <see cref="ITelemetryDataSink"/>.
/// </summary>
public sealed class SinkMetricExporter : BaseExporter<Metric>
{
    private readonly ITelemetryDataSink _sink;

    /// <summary>
    /// Initializes a new instance of the <see cref="SinkMetricExporter"/> class.
    /// </summary>
    /// <param name="sink">The sink receiving the exported metric snapshots.</param>
    public SinkMetricExporter(ITelemetryDataSink sink)
    {
        this._sink = sink;
    }

    /// <inheritdoc />
    public override ExportResult Export(in Batch<Metric> batch)
    {
        // A fresh list is built on every Export call, so an empty batch still reaches the sink as
        // an empty list.
        var metrics = new List<MetricSnapshot>();
        
        foreach (Metric metric in batch)
        {
            var points = new List<MetricPointSnapshot>();
            var metricPoints = metric.GetMetricPoints();
            foreach (var point in metricPoints)
            {
                // The metric type is passed along because a MetricPoint alone does not say which
                // getter is valid for it.
                points.Add(CreatePointSnapshot(metric.MetricType, point));
            }

            metrics.Add(
                new MetricSnapshot(
                    metric.Name,
                    metric.Description,
                    metric.Unit,
                    metric.MeterName,
                    metric.MeterVersion,
                    metric.MetricType.ToString(),
                    points));
        }

        this._sink.OnMetricsExported(metrics);
        return ExportResult.Success;
    }

    private static MetricPointSnapshot CreatePointSnapshot(MetricType metricType, in MetricPoint point)
    {
        // Tags are keyed by name, so if a key repeats, the later value wins.
        var tags = new Dictionary<string, object?>();
        
        foreach (var tag in point.Tags)
        {
            tags[tag.Key] = tag.Value;
        }

        // All value fields start null and the switch sets only those for the metric type. For
        // example, a LongSum point carries only sumLong and leaves the other eight null.
        long? sumLong = null;
        double? sumDouble = null;
        long? gaugeLong = null;
        double? gaugeDouble = null;
        long? histogramCount = null;
        double? histogramSum = null;
        double? histogramMin = null;
        double? histogramMax = null;
        List<HistogramBucketSnapshot>? buckets = null;

        switch (metricType)
        {
            case MetricType.LongSum:
            case MetricType.LongSumNonMonotonic:
                sumLong = point.GetSumLong();
                break;

            case MetricType.DoubleSum:
            case MetricType.DoubleSumNonMonotonic:
                sumDouble = point.GetSumDouble();
                break;

            case MetricType.LongGauge:
                gaugeLong = point.GetGaugeLastValueLong();
                break;

            case MetricType.DoubleGauge:
                gaugeDouble = point.GetGaugeLastValueDouble();
                break;

            case MetricType.Histogram:
                histogramCount = point.GetHistogramCount();
                histogramSum = point.GetHistogramSum();
                // The minimum and maximum stay null when the point has no recorded min/max values.
                if (point.TryGetHistogramMinMaxValues(out double min, out double max))
                {
                    histogramMin = min;
                    histogramMax = max;
                }

                // Buckets are copied in the order the point returns them, each holding its upper
                // bound and its count.
                buckets = new List<HistogramBucketSnapshot>();
                var histogramBuckets = point.GetHistogramBuckets();
                foreach (HistogramBucket bucket in histogramBuckets)
                {
                    buckets.Add(new HistogramBucketSnapshot(bucket.ExplicitBound, bucket.BucketCount));
                }

                break;

            default:
                // Any other metric type is still exported with its timestamps and tags, but with
                // every value field null.
                Debug.Log.Warn($"Metric point of type '{metricType}' isn't supported by {nameof(SinkMetricExporter)} yet; exporting without any histogram values.");
                break;
        }

        return new MetricPointSnapshot(
            point.StartTime,
            point.EndTime,
            tags,
            sumLong,
            sumDouble,
            gaugeLong,
            gaugeDouble,
            histogramCount,
            histogramSum,
            histogramMin,
            histogramMax,
            buckets);
    }
}
