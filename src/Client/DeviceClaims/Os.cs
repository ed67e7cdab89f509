/*
 * Holds an operating system's name and version, either of which may be null.
 */
namespace Shared.Client.DeviceClaims;

public class Os
{
    public Os(string? name, string? version)
    {
        Name = name;
        Version = version;
    }

    public string? Name { get; }

    public string? Version { get; }
}
