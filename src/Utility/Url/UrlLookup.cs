using System.Net;
using System.Net.Sockets;
using Shared.Debug;

namespace Shared.Utility.Url;

public static class UrlLookup
{
    /// <summary>
    /// The URL with its host replaced by the first address it resolves to (IPv4 first), and that
    /// address; both null when the name does not resolve.
    /// </summary>
    public static async Task<(Uri?, IPAddress?)> LookUpAsync(Uri? url)
    {
        if (url == null)
        {
            return (null, null);
        }

        if (IPAddress.TryParse(url.Host.Trim('[', ']'), out var literal))
        {
            return (url, literal);
        }

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(url.Host).ConfigureAwait(false);
            var address = addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault();
            return address == null ? (null, null) : (new UriBuilder(url) { Host = address.ToString() }.Uri, address);
        }
        catch (SocketException e)
        {
            Log.Info($"Failed to resolve '{url.Host}': {e.Message}");
            return (null, null);
        }
    }
}
