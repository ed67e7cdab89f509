using System.Net.NetworkInformation;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NetworkChangeSubscription : INetworkChangeSubscription
{
    /// <summary>
    /// The delegate is kept so that the same instance can be removed in Dispose.
    /// </summary>
    readonly NetworkAddressChangedEventHandler? _handler;
    readonly bool _subscribed = false;

    /// <summary>
    /// Hooks NetworkAddressChanged to a reset callback. A failed subscription is logged, and
    /// polling then runs only on its own interval.
    /// </summary>
    public NetworkChangeSubscription(Action onChangeReset)
    {
        _handler = (sender, args) => onChangeReset();
        try
        {
            // Won't work in MacOS if the process runs as root.
            // DFOP-855: This may also fail on Windows.
            // The solution is to take a more aggressive approach to
            // determine if the IP address of the device has changed.
            NetworkChange.NetworkAddressChanged += _handler;
            // Set only once += has succeeded, so Dispose never removes a handler that was never
            // added.
            _subscribed = true;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn("Failed to add network address change listener: " +  ex.GetMessage());
        }
    }

    public void Dispose()
    {
        if (!_subscribed)
        {
            return;
        }
        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn("Failed to remove network address change listener: " +  ex.GetMessage());
        }
    }
}
