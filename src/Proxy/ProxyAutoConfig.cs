using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// The system's proxy settings, which the proxy device reads on start, points at its PAC URL and
/// restores on logout.
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();
    void SetOsProxyConfig(OsProxyConfig osProxyConfig);
}

/// <summary>
/// A machine without system proxy settings: it reports none, and what the device would set is
/// only logged.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig() => new();

    public void SetOsProxyConfig(OsProxyConfig osProxyConfig)
    {
        Log.Info($"No system proxy settings to point at '{osProxyConfig.AutoConfigUrl}'.");
    }
}

public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; } = "";
    public bool IsAutoConfigUrlEnabled { get; set; }
    public ProxyServer HttpProxy { get; set; } = new();
    public int TotalProxies { get; set; }
    public string? ProxyOverride { get; set; }

    /// <summary>
    /// The script behind the PAC URL; none without one.
    /// </summary>
    public async Task<string> GetProxyAutoConfigScriptAsync()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
        {
            return "";
        }

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            return await client.GetStringAsync(AutoConfigUrl).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Log.Warn($"PAC script at '{AutoConfigUrl}' could not be read: {e.Message}");
            return "";
        }
    }
}

public class ProxyServer
{
    public bool IsEnabled { get; set; }
    public string? Server { get; set; }
    public int Port { get; set; }
}
