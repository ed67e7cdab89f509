namespace Shared.Client.Logic;

/// <summary>
/// Awaits each handler of an async event in turn.
/// </summary>
public static class AsyncEvent
{
    public static async Task InvokeAsync(Func<Task>? handlers)
    {
        foreach (var handler in handlers?.GetInvocationList().Cast<Func<Task>>() ?? [])
        {
            await handler().ConfigureAwait(false);
        }
    }

    public static async Task InvokeAsync<T>(Func<T, Task>? handlers, T argument)
    {
        foreach (var handler in handlers?.GetInvocationList().Cast<Func<T, Task>>() ?? [])
        {
            await handler(argument).ConfigureAwait(false);
        }
    }
}
