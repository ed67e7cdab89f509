namespace Shared.Debug;

/// <summary>
/// Log levels from the most to the least verbose. API sits below Debug, so native shim logging is
/// only hooked up at the most verbose levels.
/// </summary>
public enum EventLevel
{
    Dump,
    Trace,
    API,
    Debug,
    Info,
    Warning,
    Error,
    Fatal
}
