using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// Seconds on a monotonic clock that starts with the process.
/// </summary>
public readonly record struct Time(double Seconds)
{
    private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

    public static Time GetTimeInSecondsSinceStart() => new(SinceStart.Elapsed.TotalSeconds);

    public static TimePassed operator -(Time later, Time earlier) => new(later.Seconds - earlier.Seconds);
}
