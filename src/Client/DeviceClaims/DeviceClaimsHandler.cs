/*
 * Builds a claims dictionary from device facts, network interface names, DNS suffixes and
 * managed-configuration claims. It then adds the trimmed output of each requested device script
 * whose downloaded content matches its expected SHA-256. Each gathering replaces the stored token
 * and announces it through DeviceClaimsUpdated. DeviceClaimsNeedUpdate fires only when a previous
 * token existed and its claims serialize differently. Scripts run one after another with /bin/sh
 * under a 30-second limit. CleanUp drops the token, so the next gathering counts as the first and
 * raises no change.
 */
using System.Diagnostics;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Gathers what the device says of itself: its system, its networks, the managed configuration and
/// the output of the device scripts the controller asks for. Scripts are run only when their
/// SHA-256 matches the checksum the controller gave.
/// </summary>
public class DeviceClaimsHandler(ISystemInformationProvider systemInformationProvider, ISettingsManager settingsManager)
    : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    /// <summary>
    /// Only on-demand claims with this command are run as scripts; claims with any other command
    /// are just logged.
    /// </summary>
    private const string RunScriptCommand = "runScript";
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Null until the first gathering, and null again after CleanUp.
    /// </summary>
    public DeviceClaimsToken? DeviceClaimsToken { get; private set; }

    /// <summary>
    /// The claims the controller has are out of date: a new gathering (on schedule, or after a
    /// network change) found them changed.
    /// </summary>
    public event Action? DeviceClaimsNeedUpdate;

    public event Action<DeviceClaimsToken?>? DeviceClaimsUpdated;

    public void CleanUp()
    {
        DeviceClaimsToken = null;
    }

    public async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        var deviceInfo = systemInformationProvider.DeviceInfo;
        var claims = new Dictionary<string, object?>
        {
            ["device_id"] = deviceInfo.DeviceId,
            ["hostname"] = deviceInfo.Hostname,
            ["os"] = deviceInfo.Os,
            ["os_version"] = deviceInfo.OsVersion,
            ["client_version"] = deviceInfo.ClientVersion,
            ["network_interfaces"] = (await systemInformationProvider.GetFilteredNetworkInterfacesAsync().ConfigureAwait(false))
                .Select(adapter => adapter.Name).ToList(),
            ["dns_suffixes"] = (await systemInformationProvider.GetFilteredDnsSuffixesAsync().ConfigureAwait(false)).ToList()
        };

        // Managed-configuration claims are applied after the built-in ones, so a key such as
        // "hostname" there replaces the device's own value.
        foreach (var (key, value) in settingsManager.ManagedAppConfigDeviceClaims())
        {
            claims[key] = value;
        }

        // Claims without a name are dropped here. When the settings disable scripts, none run and
        // no script claims are added.
        var scripts = onDemandClaims.Where(claim => claim.Command == RunScriptCommand && claim.Name != null).ToList();
        if (scripts.Count > 0 && !settingsManager.AreScriptsDisabled)
        {
            foreach (var (name, output) in await RunScriptsAsync(scripts, deviceScriptChecksums, downloadFunctionAsync).ConfigureAwait(false))
            {
                // Script outputs are added last and override any claim of the same name.
                claims[name] = output;
            }
        }

        foreach (var claim in onDemandClaims.Where(claim => claim.Command != RunScriptCommand))
        {
            Log.Info($"On-demand claim '{claim}' is not known here. Skipping.");
        }

        var previous = DeviceClaimsToken;
        DeviceClaimsToken = new DeviceClaimsToken(claims);
        DeviceClaimsUpdated?.Invoke(DeviceClaimsToken);
        // The new token is stored and announced before this check. The very first gathering only
        // sets it, and later ones flag a change by comparing the serialized JSON of both claim
        // sets.
        if (previous != null && Serializer.ToJson(previous.Claims) != Serializer.ToJson(claims))
        {
            Log.Info("The device's claims changed.");
            DeviceClaimsNeedUpdate?.Invoke();
        }
    }

    private async Task<List<(string, string)>> RunScriptsAsync(List<OnDemandClaimContract> scripts,
        List<DeviceScriptChecksumContract> checksums,
        Func<IEnumerable<string>, Task<List<DeviceScriptFileContract>>> downloadFunctionAsync)
    {
        var outputs = new List<(string, string)>();
        // The downloader gets only the script names, and a null list from it counts as no files.
        var files = await downloadFunctionAsync(scripts.Select(script => script.Name!)).ConfigureAwait(false) ?? [];
        Directory.CreateDirectory(settingsManager.ScriptsPath);
        foreach (var file in files.Where(file => file.Name != null && file.Content != null))
        {
            // A file with no checksum entry gets null, which compares unequal to a computed hash,
            // so it is skipped; hex case is ignored.
            var checksum = checksums.FirstOrDefault(c => c.Name == file.Name)?.Sha256;
            if (!string.Equals(checksum, Crypto.ComputeSha256Hash(file.Content!), StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"Device script '{file.Name}' does not match its checksum. Skipping.");
                continue;
            }

            // GetFileName strips any folders from the name, so the script lands directly in the
            // scripts folder and overwrites a same-named file there.
            var path = Path.Combine(settingsManager.ScriptsPath, Path.GetFileName(file.Name!));
            await File.WriteAllTextAsync(path, file.Content).ConfigureAwait(false);
            // The script's path is the only argument to /bin/sh, and only standard output is
            // captured.
            using var process = Process.Start(new ProcessStartInfo("/bin/sh", [path]) { RedirectStandardOutput = true })!;
            using var timeout = new CancellationTokenSource(ScriptTimeout);
            try
            {
                // One token bounds both the read and the wait, so the 30 seconds cover the whole
                // run. Example: a script still writing after 30 seconds is cancelled, killed along
                // with its child processes, and gives no claim.
                var output = await process.StandardOutput.ReadToEndAsync(timeout.Token).ConfigureAwait(false);
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                outputs.Add((file.Name!, output.Trim()));
            }
            catch (OperationCanceledException)
            {
                process.Kill(true);
                Log.Warn($"Device script '{file.Name}' did not finish in time.");
            }
        }

        return outputs;
    }
}
