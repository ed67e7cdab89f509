namespace Shared.Extensions;

public static class CollectionExtensions
{
    /// <summary>
    /// A new list with the item added at the end unless present; a null list counts as empty.
    /// </summary>
    public static List<T> AddIfNotPresent<T>(this IEnumerable<T>? items, T item)
    {
        var list = items?.ToList() ?? [];
        if (!list.Contains(item))
        {
            list.Add(item);
        }

        return list;
    }

    /// <summary>
    /// A new list without the item.
    /// </summary>
    public static List<T> RemoveIfPresent<T>(this IEnumerable<T> items, T item)
    {
        return items.Where(existing => !EqualityComparer<T>.Default.Equals(existing, item)).ToList();
    }

    /// <summary>
    /// The items joined by ", "; null gives an empty string.
    /// </summary>
    public static string ToArrayString<T>(this IEnumerable<T>? items) => items == null ? "" : string.Join(", ", items);

    /// <summary>
    /// The items quoted and joined by ", ": 'a', 'b'.
    /// </summary>
    public static string ToQuotedArrayString(this IEnumerable<string?> items) => string.Join(", ", items.Select(item => $"'{item}'"));

    /// <summary>
    /// Awaits each handler in turn; no handler does nothing.
    /// </summary>
    public static async Task InvokeAsync(this Func<Task>? handlers)
    {
        foreach (var handler in handlers?.GetInvocationList().Cast<Func<Task>>() ?? [])
        {
            await handler().ConfigureAwait(false);
        }
    }

    public static async Task InvokeAsync<T1, T2, T3>(this Func<T1, T2, T3, Task>? handlers, T1 first, T2 second, T3 third)
    {
        foreach (var handler in handlers?.GetInvocationList().Cast<Func<T1, T2, T3, Task>>() ?? [])
        {
            await handler(first, second, third).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True when a suffix equals the trusted one, ignoring case; an empty trusted suffix never matches.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string? trustedDnsSuffix, bool logWhatYouFind)
    {
        if (string.IsNullOrEmpty(trustedDnsSuffix))
        {
            return false;
        }

        var suffixes = dnsSuffixes.ToList();
        if (logWhatYouFind)
        {
            Debug.Log.Info($"DNS suffixes of this device: [{suffixes.ToArrayString()}], trusted: '{trustedDnsSuffix}'.");
        }

        return suffixes.Any(suffix => string.Equals(suffix.TrimEnd('.'), trustedDnsSuffix.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
    }

    public static string GetMessage(this Exception exception) =>
        exception.InnerException == null ? exception.Message : $"{exception.Message} ({exception.InnerException.Message})";
}
