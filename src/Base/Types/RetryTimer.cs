namespace Shared.Base.Types;

/// <summary>
/// Due runs at once, Running is due one interval after Start, Paused never is. ResetToDefault
/// returns to the interval and state the timer was built with.
/// </summary>
public class RetryTimer
{
    public enum TimerState
    {
        Due,
        Running,
        Paused
    }

    private readonly TimePassed _defaultInterval;
    private readonly TimerState _defaultState;
    private Time _startTime;

    public TimerState State { get; set; }

    public TimePassed Interval { get; protected set; }

    public RetryTimer(TimePassed interval, TimerState state = TimerState.Due)
    {
        _defaultInterval = interval;
        _defaultState = state;
        Interval = interval;
        State = state;
    }

    public bool IsDue(Time currentTime)
    {
        return State switch
        {
            TimerState.Due => true,
            TimerState.Running => currentTime - _startTime >= Interval,
            _ => false
        };
    }

    public virtual void Start(Time currentTime)
    {
        _startTime = currentTime;
        State = TimerState.Running;
    }

    public virtual void ResetToDefault()
    {
        Interval = _defaultInterval;
        State = _defaultState;
    }

    /// <summary>
    /// Adds seconds to the wait. A timer that is not running starts now and waits just those seconds.
    /// </summary>
    public void ExtendInterval(double seconds)
    {
        if (State != TimerState.Running)
        {
            Interval = 0d;
            Start(Time.GetTimeInSecondsSinceStart());
        }

        Interval = Interval.Seconds + seconds;
    }
}

/// <summary>
/// Each Start doubles the wait, from the minimum up to the maximum.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly TimePassed _minimum;
    private readonly TimePassed _maximum;
    private bool _started;

    public RetryTimerIncreasing(TimePassed minimum, TimePassed maximum, TimerState state = TimerState.Due)
        : base(minimum, state)
    {
        _minimum = minimum;
        _maximum = maximum;
    }

    public override void Start(Time currentTime)
    {
        if (_started)
        {
            Interval = Math.Min(Interval.Seconds * 2, _maximum.Seconds);
        }

        _started = true;
        base.Start(currentTime);
    }

    public override void ResetToDefault()
    {
        _started = false;
        base.ResetToDefault();
        Interval = _minimum;
    }
}
