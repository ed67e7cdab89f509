using System.Net.NetworkInformation;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// The interfaces that are up, loopback aside, and the search domains of /etc/resolv.conf.
/// </summary>
public class LinuxSystemInformationProvider(string resolvConfPath = "/etc/resolv.conf") : ISystemInformationProvider
{
    private const string MachineIdPath = "/etc/machine-id";

    /// <summary>
    /// The device is known by the machine id, else by its host name.
    /// </summary>
    public DeviceInfo DeviceInfo { get; } = new()
    {
        DeviceId = File.Exists(MachineIdPath) ? File.ReadAllText(MachineIdPath).Trim() : Environment.MachineName,
        Hostname = Environment.MachineName,
        Os = "Linux",
        OsVersion = Environment.OSVersion.VersionString,
        ClientVersion = ApplicationVersion.Current().Version
    };

    public Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync()
    {
        return Task.FromResult(NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                              adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback));
    }

    public async Task<IEnumerable<string>> GetFilteredDnsSuffixesAsync()
    {
        if (!File.Exists(resolvConfPath))
        {
            return [];
        }

        var lines = await File.ReadAllLinesAsync(resolvConfPath).ConfigureAwait(false);
        return lines.Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(words => words.Length > 1 && words[0] is "search" or "domain")
            .SelectMany(words => words.Skip(1))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Only a web client reports this; the service has nothing to keep of it.
    /// </summary>
    public void SetWebInformation(string locale, string os, string? deviceId, object? browser)
    {
    }
}
