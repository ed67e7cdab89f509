/*
 * Secure storage keyed by profile id, hostname, distinguished name or collective identifier. It
 * holds credentials, OIDC refresh tokens, onboarding cookies, current and next CA certificates,
 * client certificates in PKCS#12 form, profiles and pending profile configurations.
 * HasCredentialsAsync is built on FetchCredentialsAsync. HasCertificatePinDialogue and
 * SaveFromBlobAsync have defaults, false and a no-op, that implementers may override.
 */
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface ISecureStorage
{
    /// <summary>
    /// True only when a credentials object is returned and its IsNullOrEmpty reports false; a null
    /// fetch gives false.
    /// </summary>
    async Task<bool> HasCredentialsAsync(string profileId)
    {
        var credentials = await FetchCredentialsAsync(profileId).ConfigureAwait(false);

        return credentials != null && !credentials.IsNullOrEmpty();
    }

    Task StoreCredentialsAsync(Credentials credentials, string profileId);
    Task<Credentials?> FetchCredentialsAsync(string profileId);

    Task RemoveCredentialsAsync(string profileId);

    Task<string?> FetchOidcRefreshTokenAsync(string id);
    Task StoreOidcRefreshTokenAsync(string id, string data);
    Task RemoveOidcRefreshTokenAsync(string id);
    Task StoreOnBoardingCookieAsync(string key, string value);
    Task<string> FetchOnBoardingCookieAsync(string key);

    Task StoreCaCertificateAsync(string hostname, string base64EncodedCaCertificate);
    Task<string?> FetchCaCertificateAsync(string hostname, bool useSystemStore);

    Task StoreNextCaCertificateAsync(string hostname, string base64EncodedCaCertificate);
    Task<string?> FetchNextCaCertificateAsync(string hostname);

    Task MigrateNextCaCertificateAsync(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

    Task StoreClientCertificateAsync(string distinguishedName, string base64EncodedPkcs12);
    Task<string?> FetchClientCertificateAsync(string distinguishedName);
    Task RemoveClientCertificateAsync(string distinguishedName);

    Task<List<string>> FetchProfileIdsAsync();
    Task StoreProfileAsync(string id, string data);
    Task<string?> LoadProfileAsync(string id);
    Task RemoveProfileAsync(string id);

    Task StoreProfileConfigurationAsync(string configuringCollectiveIdentifier, string data);
    Task<List<(string, string)>?> GetAndDeleteProfileConfigurationsAsync();

    event Action OnReload;
    bool HasCertificatePinDialogue => false;
    Task WipeAsync();

    /// <summary>
    /// By default the blob is ignored and the task completes at once.
    /// </summary>
    Task SaveFromBlobAsync(string blob) => Task.CompletedTask;
}
