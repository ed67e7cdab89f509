namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A collective is known by its CA fingerprint and its controller's host.
/// </summary>
public record ConfiguringCollectiveIdentifier(string CaFingerprint, string ControllerHost)
{
    public override string ToString() => CaFingerprint + "@" + ControllerHost;

    public static ConfiguringCollectiveIdentifier Parse(string value)
    {
        var at = value.IndexOf('@');
        return new ConfiguringCollectiveIdentifier(value[..at], value[(at + 1)..]);
    }
}
