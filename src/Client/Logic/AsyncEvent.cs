/*
 * Invokes the handlers of a multicast async delegate one after another, awaiting each before
 * calling the next, so handlers never overlap. A null delegate runs nothing. An exception from a
 * handler ends the loop, and the handlers after it are not called.
 */
namespace Shared.Client.Logic;

/// <summary>
/// Awaits each handler of an async event in turn.
/// </summary>
public static class AsyncEvent
{
    public static async Task InvokeAsync(Func<Task>? handlers)
    {
        // GetInvocationList splits the multicast delegate into its handlers in subscription order;
        // the empty collection expression covers a null delegate.
        foreach (var handler in handlers?.GetInvocationList().Cast<Func<Task>>() ?? [])
        {
            // ConfigureAwait(false) lets each continuation run without returning to the caller's
            // synchronization context.
            await handler().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True when any handler answers true.
    /// </summary>
    public static async Task<bool> InvokeAsync(Func<Task<bool>>? handlers)
    {
        var any = false;
        foreach (var handler in handlers?.GetInvocationList().Cast<Func<Task<bool>>>() ?? [])
        {
            // The compound |= always awaits the handler, so every handler runs even after one
            // answered true; answers false, true, false give true with all three called.
            any |= await handler().ConfigureAwait(false);
        }

        return any;
    }

    public static async Task InvokeAsync<T>(Func<T, Task>? handlers, T argument)
    {
        foreach (var handler in handlers?.GetInvocationList().Cast<Func<T, Task>>() ?? [])
        {
            await handler(argument).ConfigureAwait(false);
        }
    }

    public static Task InvokeAsync<T1, T2, T3>(Func<T1, T2, T3, Task>? handlers, T1 first, T2 second, T3 third) =>
        Shared.Extensions.CollectionExtensions.InvokeAsync(handlers, first, second, third);
}
