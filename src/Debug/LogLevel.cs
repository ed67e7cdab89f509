namespace Shared.Debug;

/// <summary>
/// The native proxy's and the VPN driver's log levels; their numbers go over the wire.
/// </summary>
public enum LogLevel
{
    Dump,
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}
