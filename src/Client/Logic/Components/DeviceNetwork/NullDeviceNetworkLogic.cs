/*
 * Inert implementation: its events are never raised, and it keeps the interface's no-op
 * InitializeAsync, ProcessAsync and ResetTimeout.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
	public event Func<Task>? OnSuspendAsync;
	public event Resume? OnResume;
	public event IpAddressChange? OnIpAddressChange;

	public void Dispose()
	{
	}
}
