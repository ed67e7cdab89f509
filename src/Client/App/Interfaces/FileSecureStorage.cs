/*
 * Keeps each secret as a UTF-8 file at the storage directory, then a folder for its kind, then the
 * key's bytes in lower-case hex. Any string key thus becomes a plain file name that Keys can
 * decode again. Writes go to a .tmp sibling that is then moved over the target, and Keys skips
 * names with an extension, which leaves such leftovers out of every listing. Most public methods
 * only pick a kind and pass the key on. Credential fetching, CA migration and draining the profile
 * configurations combine several of these steps.
 */
using System.Text;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Secrets as files readable by their owner only, one per key, under a folder per kind. A file's
/// name is its key in hex.
/// </summary>
public class FileSecureStorage : ISecureStorage
{
    /// <summary>
    /// These are folder names under the storage directory; changing one leaves secrets already
    /// stored under the old name unreachable.
    /// </summary>
    private const string CredentialsKind = "credentials";
    private const string OidcRefreshTokenKind = "refresh-tokens";
    private const string OnBoardingCookieKind = "on-boarding";
    private const string CaKind = "ca";
    private const string NextCaKind = "next-ca";
    private const string ClientCertificateKind = "client-certificates";
    private const string ProfileKind = "profiles";
    private const string ProfileConfigurationKind = "profile-configurations";

    private readonly string _directory;

    public FileSecureStorage(string directory)
    {
        _directory = directory;
    }

    /// <summary>
    /// Raised only by Reload; nothing in this class reacts to it.
    /// </summary>
    public event Action? OnReload;

    /// <summary>
    /// On a headless client the configuration's credentials are every profile's that has none of
    /// its own.
    /// </summary>
    public string? SharedCredentialsId { get; init; }

    /// <summary>
    /// Tells the listeners that the stored configuration changed.
    /// </summary>
    public void Reload() => OnReload?.Invoke();

    /// <summary>
    /// Stored as a JSON object with Username and Password, replacing any earlier entry for the
    /// profile.
    /// </summary>
    public Task StoreCredentialsAsync(Credentials credentials, string profileId) =>
        StoreAsync(CredentialsKind, profileId,
            Serializer.ToJson(new StoredCredentials { Username = credentials.Username, Password = credentials.Password }));

    public async Task<Credentials?> FetchCredentialsAsync(string profileId)
    {
        var data = await FetchAsync(CredentialsKind, profileId).ConfigureAwait(false);
        // A profile's own entry always wins. Only when it has none and a shared id is set is the
        // shared entry read instead.
        if (data == null && SharedCredentialsId != null)
        {
            data = await FetchAsync(CredentialsKind, SharedCredentialsId).ConfigureAwait(false);
        }

        var stored = data == null ? null : Serializer.ToObject<StoredCredentials>(data);
        // A missing entry, or JSON that deserializes to null, gives null; otherwise the password
        // is wrapped back into SecureBytes.
        return stored == null ? null : new Credentials(stored.Username, SecureBytes.FromString(stored.Password));
    }

    public Task RemoveCredentialsAsync(string profileId) => RemoveAsync(CredentialsKind, profileId);

    public Task<string?> FetchOidcRefreshTokenAsync(string id) => FetchAsync(OidcRefreshTokenKind, id);
    public Task StoreOidcRefreshTokenAsync(string id, string data) => StoreAsync(OidcRefreshTokenKind, id, data);
    public Task RemoveOidcRefreshTokenAsync(string id) => RemoveAsync(OidcRefreshTokenKind, id);

    public Task StoreOnBoardingCookieAsync(string key, string value) => StoreAsync(OnBoardingCookieKind, key, value);
    /// <summary>
    /// A missing cookie comes back as an empty string, never null, so absent and empty read the
    /// same.
    /// </summary>
    public async Task<string> FetchOnBoardingCookieAsync(string key) => await FetchAsync(OnBoardingCookieKind, key).ConfigureAwait(false) ?? "";

    public Task StoreCaCertificateAsync(string hostname, string base64EncodedCaCertificate) =>
        StoreAsync(CaKind, hostname, base64EncodedCaCertificate);

    /// <summary>
    /// This machine has no system store; the CA is always read from the files.
    /// </summary>
    public Task<string?> FetchCaCertificateAsync(string hostname, bool useSystemStore) => FetchAsync(CaKind, hostname);

    public Task RemoveCaCertificateAsync(string hostname) => RemoveAsync(CaKind, hostname);

    public Task StoreNextCaCertificateAsync(string hostname, string base64EncodedCaCertificate) =>
        StoreAsync(NextCaKind, hostname, base64EncodedCaCertificate);

    public Task<string?> FetchNextCaCertificateAsync(string hostname) => FetchAsync(NextCaKind, hostname);

    /// <summary>
    /// The next CA becomes the CA, and on-boarding cookies move from the previous prefix to the next.
    /// </summary>
    public async Task MigrateNextCaCertificateAsync(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        // A host with no pending CA keeps its current one, and the cookie move below still runs.
        var next = await FetchNextCaCertificateAsync(hostname).ConfigureAwait(false);
        if (next != null)
        {
            await StoreCaCertificateAsync(hostname, next).ConfigureAwait(false);
            // The next CA is removed only after it has been stored as the CA. A failure in between
            // therefore leaves it in place to be migrated again.
            await RemoveAsync(NextCaKind, hostname).ConfigureAwait(false);
        }

        // The file list is taken when Keys is called. Cookies written under the new prefix are
        // therefore not visited again, even when that prefix starts with the old one.
        foreach (var key in Keys(OnBoardingCookieKind).Where(k => k.StartsWith(previousOnBoardingPrefix, StringComparison.Ordinal)))
        {
            var value = await FetchOnBoardingCookieAsync(key).ConfigureAwait(false);
            // Example: moving from prefix "a:" to "b:" stores the value of key "a:x" under "b:x",
            // then deletes "a:x".
            await StoreOnBoardingCookieAsync(nextOnBoardingPrefix + key[previousOnBoardingPrefix.Length..], value).ConfigureAwait(false);
            await RemoveAsync(OnBoardingCookieKind, key).ConfigureAwait(false);
        }
    }

    public Task StoreClientCertificateAsync(string distinguishedName, string base64EncodedPkcs12) =>
        StoreAsync(ClientCertificateKind, distinguishedName, base64EncodedPkcs12);

    public Task<string?> FetchClientCertificateAsync(string distinguishedName) => FetchAsync(ClientCertificateKind, distinguishedName);
    public Task RemoveClientCertificateAsync(string distinguishedName) => RemoveAsync(ClientCertificateKind, distinguishedName);

    /// <summary>
    /// Ids are the decoded file names, in the order the directory listing gives them.
    /// </summary>
    public Task<List<string>> FetchProfileIdsAsync() => Task.FromResult(Keys(ProfileKind).ToList());
    public Task StoreProfileAsync(string id, string data) => StoreAsync(ProfileKind, id, data);
    public Task<string?> LoadProfileAsync(string id) => FetchAsync(ProfileKind, id);
    public Task RemoveProfileAsync(string id) => RemoveAsync(ProfileKind, id);

    public Task StoreProfileConfigurationAsync(string configuringCollectiveIdentifier, string data) =>
        StoreAsync(ProfileConfigurationKind, configuringCollectiveIdentifier, data);

    public async Task<List<(string, string)>?> GetAndDeleteProfileConfigurationsAsync()
    {
        var configurations = new List<(string, string)>();
        // The key list is fixed before anything is removed, so deleting entries inside the loop
        // does not disturb it.
        foreach (var key in Keys(ProfileConfigurationKind).ToList())
        {
            // Each configuration is read and then deleted, one at a time. With none stored, the
            // result is an empty list rather than null.
            configurations.Add((key, (await FetchAsync(ProfileConfigurationKind, key).ConfigureAwait(false))!));
            await RemoveAsync(ProfileConfigurationKind, key).ConfigureAwait(false);
        }

        return configurations;
    }

    /// <summary>
    /// Removes the whole storage directory with every kind in it; with no directory there is
    /// nothing to do.
    /// </summary>
    public Task WipeAsync()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, true);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: key "ab" is the bytes 0x61 0x62, giving the file name "6162" inside the kind's
    /// folder.
    /// </summary>
    private string PathOf(string kind, string key) =>
        Path.Combine(_directory, kind, Convert.ToHexStringLower(Encoding.UTF8.GetBytes(key)));

    /// <summary>
    /// This is the inverse of PathOf: hex file names are decoded back into keys. A missing folder
    /// gives no keys, and names with an extension, such as a .tmp from a write in progress, are
    /// left out.
    /// </summary>
    private IEnumerable<string> Keys(string kind)
    {
        var directory = Path.Combine(_directory, kind);
        return Directory.Exists(directory)
            ? Directory.GetFiles(directory).Select(Path.GetFileName).Where(name => !Path.HasExtension(name))
                .Select(name => Encoding.UTF8.GetString(Convert.FromHexString(name!)))
            : [];
    }

    private async Task StoreAsync(string kind, string key, string data)
    {
        var path = PathOf(kind, key);
        // The kind's folder is created if missing, with access for the owner only.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Writing a sibling file first and moving it over the target replaces the entry in one
        // step instead of truncating it in place.
        var temporary = path + ".tmp";
        // FileMode.Create truncates any .tmp left by an earlier failed write; a new file is
        // created readable and writable by its owner only.
        await using (var file = new FileStream(temporary, new FileStreamOptions
                     {
                         Mode = FileMode.Create, Access = FileAccess.Write,
                         UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                     }))
        {
            await file.WriteAsync(Encoding.UTF8.GetBytes(data)).ConfigureAwait(false);
        }

        // Overwriting is allowed, so storing under an existing key replaces its value.
        File.Move(temporary, path, true);
    }

    private async Task<string?> FetchAsync(string kind, string key)
    {
        var path = PathOf(kind, key);
        // A missing entry gives null instead of an exception.
        return File.Exists(path) ? await File.ReadAllTextAsync(path).ConfigureAwait(false) : null;
    }

    private Task RemoveAsync(string kind, string key)
    {
        var path = PathOf(kind, key);
        // Removing a key that is not stored does nothing.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The on-disk shape of credentials; either field can be null after deserialization.
    /// </summary>
    private class StoredCredentials
    {
        public string? Username { get; set; }
        public string? Password { get; set; }
    }
}
