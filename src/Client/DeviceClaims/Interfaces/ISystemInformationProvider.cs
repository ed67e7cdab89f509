/*
 * Supplies device facts, filtered network interfaces and DNS suffixes, and takes web-client
 * locale, OS, device id and browser details.
 */
using System.Net.NetworkInformation;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }
    Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync();
    Task<IEnumerable<string>> GetFilteredDnsSuffixesAsync();
    void SetWebInformation(string locale, string os, string? deviceId, object? browser);
}
