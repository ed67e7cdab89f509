namespace Shared.Debug;

/// <summary>
/// Process-wide log. Each line goes to standard error and, once a file is set, is appended to it.
/// </summary>
public static class Log
{
    private static readonly object FileLock = new();

    public static EventLevel Level { get; set; } = EventLevel.Info;

    /// <summary>
    /// Null keeps the log on standard error only.
    /// </summary>
    public static string? FilePath { get; set; }

    public static bool IsDumpEnabled => Level <= EventLevel.Dump;
    public static bool IsTraceEnabled => Level <= EventLevel.Trace;
    public static bool IsDebugEnabled => Level <= EventLevel.Debug;

    public static void Dump(string message) => Write(EventLevel.Dump, message);
    public static void Trace(string message) => Write(EventLevel.Trace, message);
    public static void Debug(string message) => Write(EventLevel.Debug, message);
    public static void Info(string message) => Write(EventLevel.Info, message);
    public static void Warn(string message) => Write(EventLevel.Warning, message);
    public static void Error(string message) => Write(EventLevel.Error, message);
    public static void Fatal(string message) => Write(EventLevel.Fatal, message);
    public static void Exception(Exception exception) => Write(EventLevel.Error, exception.ToString());

    private static void Write(EventLevel level, string message)
    {
        if (level < Level)
        {
            return;
        }

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{Environment.CurrentManagedThreadId}] {message}";
        lock (FileLock)
        {
            Console.Error.WriteLine(line);
            try
            {
                if (FilePath != null)
                {
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A log file that cannot be written leaves standard error as the only log.
                Console.Error.WriteLine($"Cannot write the log file '{FilePath}': {e.Message}");
                FilePath = null;
            }
        }
    }
}
