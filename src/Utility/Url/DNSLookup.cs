using System.Net;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    /// <summary>
    /// The host's addresses; a lookup that takes longer than the timeout fails with TimeoutException.
    /// </summary>
    public static async Task<IPHostEntry> ResolveAsync(string host, int timeoutSeconds)
    {
        return await Dns.GetHostEntryAsync(host).WaitAsync(TimeSpan.FromSeconds(timeoutSeconds)).ConfigureAwait(false);
    }
}
