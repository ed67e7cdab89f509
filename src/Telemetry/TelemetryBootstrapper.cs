using System.Diagnostics;
using Shared.Utility.Version;

namespace Shared.Telemetry;

/// <summary>
/// Owns the source the client's traces start from.
/// </summary>
public sealed class TelemetryBootstrapper : IDisposable
{
    public const string SourceName = "Shared.Client";

    public ActivitySource ActivitySource { get; } = new(SourceName, ApplicationVersion.Current().Version);

    public void Dispose()
    {
        ActivitySource.Dispose();
    }
}
