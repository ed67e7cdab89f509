/*
 * Reports the running program's version as a string, read from the entry assembly's attributes,
 * with a fallback at each step where a value can be missing.
 */
using System.Reflection;

namespace Shared.Utility.Version;

public class ApplicationVersion
{
    public string Version { get; }

    private ApplicationVersion(string version)
    {
        Version = version;
    }

    /// <summary>
    /// The informational version of the executable, else its assembly version.
    /// </summary>
    public static ApplicationVersion Current()
    {
        // The entry assembly can be null, so this library's own assembly is used instead.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationVersion).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString()
                      ?? "0.0.0";
        return new ApplicationVersion(version);
    }
}
