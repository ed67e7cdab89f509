using Shared.Client.Spa;

namespace Shared.Communication.Rpc.Fetcher.Factory;

public static class RestFetcherFactory
{
    /// <summary>
    /// HTTP/1.1 over the native TLS socket, verified against the CA (Base64 PEM) when one is given.
    /// </summary>
    public static IRestFetcher Create(Uri baseUrl, string? caCertificate, SpaConfig? spa, string? overrideSrcIp,
        int timeoutSeconds, int? apiVersion = null)
    {
        return new SslRestFetcher(baseUrl, caCertificate, spa, overrideSrcIp, timeoutSeconds, apiVersion);
    }
}
