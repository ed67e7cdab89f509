namespace Shared.Client.Service;

/// <summary>
/// Where the UI connects to the host. OnShutdown asks the host to stop.
/// </summary>
public interface IServiceListener : IDisposable
{
    event Action? OnShutdown;

    void Start();

    /// <summary>
    /// False when the connected UI does not answer within the time.
    /// </summary>
    Task<bool> PingAsync(int timeoutMs);
}

public interface IServiceListenerFactory
{
    IServiceListener CreateServiceListener();
}
