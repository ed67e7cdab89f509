namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// The device as sign-in describes it.
/// </summary>
public class DeviceInfo
{
    public string? DeviceId { get; init; }
    public string? Hostname { get; init; }
    public string? Os { get; init; }
    public string? OsVersion { get; init; }
    public string? ClientVersion { get; init; }
}
