using System.Runtime.CompilerServices;

namespace Shared.Extensions;

public static class LogExtensions
{
    /// <summary>
    /// "name" and "text" from Start give "[name] Start: text".
    /// </summary>
    public static string CreateCallerLog(this string name, string message, [CallerMemberName] string caller = "")
    {
        return $"[{name}] {caller}: {message}";
    }

    public static string PrintClassName(this object instance)
    {
        return instance.GetType().Name;
    }
}
