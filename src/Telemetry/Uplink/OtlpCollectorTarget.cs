namespace Shared.Telemetry.Uplink;

/// <summary>
/// A collector's OTLP/HTTP address.
/// </summary>
public record OtlpCollectorTarget(string Host, int Port);
