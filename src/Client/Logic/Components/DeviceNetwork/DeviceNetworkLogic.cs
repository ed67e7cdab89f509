/*
 * Watches the device's network state on a caller-driven poll and raises events when the set of
 * usable adapter addresses changes, or when the device moves onto or off a network identified by a
 * trusted DNS suffix. InitializeAsync runs first: it records the baseline address set and
 * subscribes to OS address-change notifications, which reset the poll timer. Once the timer is
 * due, ProcessAsync compares addresses, restarts the timer and checks the DNS suffix. Each move
 * onto or off the trusted network flips the _suspended flag and fires OnSuspendAsync or OnResume.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic : IDeviceNetworkLogic
{
	private readonly ITokenProvider _tokenProvider;
	private readonly SiteStatusProvider _siteStatusProvider;
	private readonly ISystemInformationProvider _systemInformationProvider;

	/// <summary>
	/// Limits how often ProcessAsync actually polls; it is built from NetworkCheckFrequency and
	/// restarted after each poll that runs.
	/// </summary>
	private readonly RetryTimer _checkDeviceNetworkRetryTimer;
	/// <summary>
	/// True once OnSuspendAsync has fired for a trusted network; cleared again when OnResume fires.
	/// </summary>
	private bool _suspended;

	/// <summary>
	/// Last accepted set of (lower-cased adapter description, address text) pairs, so the tuple's
	/// Name holds the description, not adapter.Name; null until InitializeAsync runs.
	/// </summary>
	private HashSet<(string Name, string IpAddress)> _adapterIps;
	/// <summary>
	/// Static, so shared by every instance: holds the last DNS-check error text so that an
	/// identical repeat is logged at Debug rather than Warn.
	/// </summary>
	private static string _loggedErrorMessage;
	private const int NetworkCheckFrequency = 30;

	private NetworkChangeSubscription? _networkChangeSubscription;

	public event Func<Task> OnSuspendAsync;

	public event Resume OnResume;

	public event IpAddressChange OnIpAddressChange;

	public DeviceNetworkLogic(ITokenProvider tokenProvider, SiteStatusProvider siteStatusProvider,
		ISystemInformationProvider systemInformationProvider)
	{
		_tokenProvider = tokenProvider;
		_siteStatusProvider = siteStatusProvider;
		_systemInformationProvider = systemInformationProvider;

		_checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency);
	}

	public async Task InitializeAsync()
	{
		Log.Debug("Getting initial network info.");
		_adapterIps = await GetValidAdapterIpsAsync().ConfigureAwait(false);
		Log.Info("Initial network: " + string.Join(", ", _adapterIps));
		_networkChangeSubscription = new(ResetTimer);
	}

	/// <summary>
	/// Gathers the usable unicast addresses of each adapter that is up; any exception is logged and
	/// yields an empty set, which ProcessAsync does not treat as a change.
	/// </summary>
	private async Task<HashSet<(string Name, string IpAddress)>> GetValidAdapterIpsAsync()
	{
		try
		{
			var res = new HashSet<(string Name, string IpAddress)>();
			foreach (var adapter in await _systemInformationProvider.GetFilteredNetworkInterfacesAsync()
				         .ConfigureAwait(false))
			{
				Log.Debug("Checking adapter " + adapter.Name + ".");
				var description = adapter.Description.ToLower();
				if (adapter.OperationalStatus != OperationalStatus.Up)
				{
					Log.Debug("Adapter " + adapter.Name + " is ignored.");
					continue;
				}
				var adapterProperties = adapter.GetIPProperties();
				foreach (var address in adapterProperties.UnicastAddresses)
				{
					Log.Debug($"Processing address {address.Address} for adapter {adapter.Name}.");
					var byteAddress = address.Address.GetAddressBytes();
					var ipAddress = address.Address.ToString();
					if (address.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						// Skips IPv4 addresses that cannot identify the device: 0.x, loopback
						// 127.x, link-local 169.254.x and the limited broadcast address.
						if (ipAddress.StartsWith("0.") || ipAddress.StartsWith("127.") ||
						    ipAddress.StartsWith("169.254.") || ipAddress == "255.255.255.255")
						{
							continue;
						}
						if ((byteAddress[0] & 0xF0) == 0xE0)
						{
							continue;
						}
					}
					else if (address.Address.AddressFamily == AddressFamily.InterNetworkV6)
					{
						// Skips the unspecified address ::, loopback ::1, link-local fe80::/10
						// (first byte 0xFE, top two bits of the second byte 10) and text starting
						// with 2001::.
						if (byteAddress.All(x => x == 0) || ipAddress == "::1" ||
						    (byteAddress[0] == 0xFE && (byteAddress[1] & 0xC0) == 0x80) ||
						    ipAddress.StartsWith("2001::"))
						{
							continue;
						}
					}
					else
					{
						// Only IPv4 and IPv6 addresses are kept.
						continue;
					}
					// The HashSet drops a repeated description/address pair, so it counts once in
					// later comparisons.
					res.Add((description, ipAddress));
				}
			}
			return res;
		}
		catch (Exception ex)
		{
			Log.Warn($"GetValidAdapterIps exception: {ex}");
		}
		return new HashSet<(string Name, string IpAddress)>();
	}

	public async Task ProcessAsync(Time currentTime)
	{
		// When offline mode is enabled, and the client is suspended
		// do not poll much of the devices system claims as this will cause
		// connectivity requests to happen in the background which will cause
		// the connectivity display in the WPF UI to show 'connected 'all the time
		// to the Evsatix SDP network.
		if (_siteStatusProvider.Suspended && !_suspended)
		{
			return;
		}
		// Nothing below runs until the retry timer is due, so callers may invoke this as often as
		// they like.
		if (!_checkDeviceNetworkRetryTimer.IsDue(currentTime))
		{
			return;
		}
		var adapterIps = await GetValidAdapterIpsAsync().ConfigureAwait(false);
		// An empty result (no adapter up, or enumeration failed) keeps the previous set and fires
		// no event.
		if (adapterIps.Any())
		{
			// SetEquals compares without regard to order; the null check covers calls made before
			// InitializeAsync.
			if (_adapterIps != null && !_adapterIps.SetEquals(adapterIps))
			{
				Log.Info(
					$"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\n" +
					$"After: {string.Join(", ", adapterIps)}"
				);
				// Stored before the event fires, so handlers and later polls see the new set.
				_adapterIps = adapterIps;
				OnIpAddressChange?.Invoke();
			}
		}
		// Restarted before the DNS check, so a slow or failing check still waits a full interval
		// before the next poll.
		_checkDeviceNetworkRetryTimer.Start(currentTime);
		// Check if we are now on a trusted network
		var trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
		Log.Debug("Checking trusted DNS Suffix '" + trustedDnsSuffix + "'.");
		// Log when OFF to explain why the connectivity logic is not running from
		// the logs when the client is suspended.
		var logWhatYouFind = !_suspended;
		// A null suffix, from missing authorization data, is passed through and
		// ContainsMatchingDnsSuffix decides the result.
		var isTrustedNetwork = await IsDnsSuffixPresentAsync(trustedDnsSuffix, logWhatYouFind)
			.ConfigureAwait(false);
		if (isTrustedNetwork)
		{
			// Suspended ?
			if (_suspended)
			{
				// Already suspended: repeated trusted results raise no further events.
				return;
			}
			Log.Info("Running on a trusted network. Suspending.");
			// _suspended is set only after the handlers have been awaited.
			await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(false);
			_suspended = true;
		}
		else
		{
			// Resume if needed
			if (_suspended)
			{
				Log.Info("Running on an untrusted network. Resuming.");
				OnResume?.Invoke();
				_suspended = false;
			}
		}
	}

	/// <summary>
	/// Returns false when reading the suffixes throws, so an error counts as an untrusted network
	/// and resumes a suspended client.
	/// </summary>
	private async Task<bool> IsDnsSuffixPresentAsync(string? trustedDnsSuffix, bool logWhatYouFind)
	{
		try
		{
			var dnsSuffixes = await _systemInformationProvider.GetFilteredDnsSuffixesAsync()
				.ConfigureAwait(false);
			return dnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
		}
		catch (Exception ex)
		{
			var message = "Error when trying to check if DnsSuffix is set to verify if running in a "
					+ "trusted network. " + ex.Message;
			// Example: the same failure on every poll gives one Warn, then Debug each time until a
			// different message appears.
			if (message != _loggedErrorMessage)
			{
				_loggedErrorMessage = message;
				Log.Warn(message);
			}
			else
			{
				Log.Debug(message);
			}
			return false;
		}
	}

	/// <summary>
	/// Passed to NetworkChangeSubscription in InitializeAsync and called on each OS address-change
	/// notification.
	/// </summary>
	private void ResetTimer()
	{
		// Restart the retry timer with a small delay to accommodate the OS:s delayed network change,
		// see https://learn.microsoft.com/en-us/windows/uwp/networking/network-awareness#wi-fi-comparison-to-other-methods
		_checkDeviceNetworkRetryTimer.ResetToDefault();
		_checkDeviceNetworkRetryTimer.ExtendInterval(3);
	}

	public void Dispose()
	{
		// Null when InitializeAsync never ran.
		_networkChangeSubscription?.Dispose();
	}
}
