/*
 * Contract for device network monitoring; default no-op bodies let implementations supply only the
 * events and Dispose.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface IDeviceNetworkLogic : IDisposable
{
	event Func<Task> OnSuspendAsync;
	event Resume OnResume;
	event IpAddressChange OnIpAddressChange;

	Task InitializeAsync()
	{
		return Task.CompletedTask;
	}

	Task ProcessAsync(Time currentTime)
	{
		return Task.CompletedTask;
	}

	void ResetTimeout(int? addSeconds = null)
	{
	}
}
