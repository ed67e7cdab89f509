namespace Shared.Client.Logic.Components.DeviceNetwork;

public delegate void Resume();

public delegate void IpAddressChange();

/// <summary>
/// A subscription to the system's network changes, ended by Dispose.
/// </summary>
public interface INetworkChangeSubscription : IDisposable
{
}
