/*
 * Spans compare by their seconds alone, and a plain double converts implicitly where a span is
 * expected, as RetryTimer uses when it writes Interval = 0d.
 */
namespace Shared.Base.Types;

/// <summary>
/// A span in seconds.
/// </summary>
public readonly record struct TimePassed(double Seconds) : IComparable<TimePassed>
{
    public static implicit operator TimePassed(double seconds) => new(seconds);

    public int CompareTo(TimePassed other) => Seconds.CompareTo(other.Seconds);

    /// <summary>
    /// These operators turn RetryTimer.IsDue's elapsed &gt;= Interval test into a plain seconds
    /// comparison.
    /// </summary>
    public static bool operator >=(TimePassed a, TimePassed b) => a.Seconds >= b.Seconds;
    public static bool operator <=(TimePassed a, TimePassed b) => a.Seconds <= b.Seconds;
    public static bool operator >(TimePassed a, TimePassed b) => a.Seconds > b.Seconds;
    public static bool operator <(TimePassed a, TimePassed b) => a.Seconds < b.Seconds;
}
