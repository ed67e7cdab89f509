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
}
