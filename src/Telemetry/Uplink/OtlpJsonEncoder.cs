/*
 * Builds the JSON body of an OTLP trace export from finished activities. EncodeTraceExportRequest
 * groups activities by source name and version into scope spans and encodes each one through
 * EncodeSpan. It then wraps them in one resource tagged with the service name and version. Times
 * become decimal nanosecond strings and tags become typed OTLP values, and the whole request is
 * returned as UTF-8 bytes.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Shared.Utility.Version;

namespace Shared.Telemetry.Uplink;

/// <summary>
/// Writes activities as an OTLP/HTTP JSON trace export request: resource spans, one scope per
/// activity source, hex ids and Unix times in nanoseconds.
/// </summary>
public static class OtlpJsonEncoder
{
    public static byte[] EncodeTraceExportRequest(IReadOnlyList<Activity> activities)
    {
        // Two versions of one source go into separate scopes, and a null version is written as an
        // empty string.
        var scopeSpans = new JsonArray(activities.GroupBy(activity => (activity.Source.Name, activity.Source.Version))
            .Select(scope => (JsonNode)new JsonObject
            {
                ["scope"] = new JsonObject { ["name"] = scope.Key.Name, ["version"] = scope.Key.Version ?? "" },
                ["spans"] = new JsonArray(scope.Select(EncodeSpan).ToArray())
            }).ToArray());
        var request = new JsonObject
        {
            ["resourceSpans"] = new JsonArray(new JsonObject
            {
                ["resource"] = new JsonObject
                {
                    ["attributes"] = Attributes([
                        new("service.name", TelemetryBootstrapper.SourceName),
                        new("service.version", ApplicationVersion.Current().Version)
                    ])
                },
                ["scopeSpans"] = scopeSpans
            })
        };
        return System.Text.Encoding.UTF8.GetBytes(request.ToJsonString());
    }

    private static JsonNode EncodeSpan(Activity activity)
    {
        var span = new JsonObject
        {
            ["traceId"] = activity.TraceId.ToHexString(),
            ["spanId"] = activity.SpanId.ToHexString(),
            ["name"] = activity.DisplayName,
            // OTLP counts span kinds from 1 (internal) in the order of ActivityKind.
            ["kind"] = (int)activity.Kind + 1,
            ["startTimeUnixNano"] = UnixNano(activity.StartTimeUtc),
            ["endTimeUnixNano"] = UnixNano(activity.StartTimeUtc + activity.Duration),
            ["attributes"] = Attributes(activity.TagObjects),
            ["events"] = new JsonArray(activity.Events.Select(e => (JsonNode)new JsonObject
            {
                ["timeUnixNano"] = UnixNano(e.Timestamp.UtcDateTime), ["name"] = e.Name, ["attributes"] = Attributes(e.Tags)
            }).ToArray()),
            ["status"] = new JsonObject { ["code"] = (int)activity.Status, ["message"] = activity.StatusDescription ?? "" }
        };
        // A root span has the default parent id, so parentSpanId is left out instead of being
        // written as zeros.
        if (activity.ParentSpanId != default)
        {
            span["parentSpanId"] = activity.ParentSpanId.ToHexString();
        }

        return span;
    }

    /// <summary>
    /// A tick is 100 ns, so a time 1.5 s after the epoch is 15,000,000 ticks and gives
    /// "1500000000". It is a string because the OTLP JSON mapping writes 64-bit integers as
    /// strings.
    /// </summary>
    private static string UnixNano(DateTime utc) => ((utc - DateTime.UnixEpoch).Ticks * 100).ToString();

    private static JsonArray Attributes(IEnumerable<KeyValuePair<string, object?>> tags) =>
        new(tags.Select(tag => (JsonNode)new JsonObject { ["key"] = tag.Key, ["value"] = AnyValue(tag.Value) }).ToArray());

    /// <summary>
    /// Integers become an int64 string, so 42 gives {"intValue":"42"}. Any other type falls back to
    /// ToString, and null gives an empty stringValue.
    /// </summary>
    private static JsonObject AnyValue(object? value) => value switch
    {
        bool b => new JsonObject { ["boolValue"] = b },
        int or long or short or byte => new JsonObject { ["intValue"] = Convert.ToInt64(value).ToString() },
        double or float => new JsonObject { ["doubleValue"] = Convert.ToDouble(value) },
        _ => new JsonObject { ["stringValue"] = value?.ToString() ?? "" }
    };
}
