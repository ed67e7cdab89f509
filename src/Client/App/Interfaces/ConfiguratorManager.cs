using System.Security.Cryptography.X509Certificates;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The configurator's settings over the settings file and the secure storage. Its credentials and
/// its authentication certificate are kept under names of their own, apart from any profile's.
/// </summary>
public class ConfiguratorManager : IConfiguratorManager
{
    public const string CredentialsId = "configurator";
    private const string AuthenticationCertificatePrefix = "authentication:";

    private readonly JsonSettingsManager _settingsManager;
    private readonly FileSecureStorage _secureStorage;
    private readonly string _certificatesDirectory;

    /// <summary>
    /// The machine's own authentication certificates are the PKCS#12 files in the certificates
    /// directory.
    /// </summary>
    public ConfiguratorManager(JsonSettingsManager settingsManager, FileSecureStorage secureStorage, string certificatesDirectory)
    {
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _certificatesDirectory = certificatesDirectory;
    }

    public Task<List<SecureCertificate>> GetLocalComputerCertificatesAsync() =>
        Task.FromResult(Directory.Exists(_certificatesDirectory)
            ? Directory.GetFiles(_certificatesDirectory, "*.p12").Order()
                .Select(path => new SecureCertificate(Path.GetFileNameWithoutExtension(path), Convert.ToBase64String(File.ReadAllBytes(path))))
                .ToList()
            : []);

    /// <summary>
    /// Reads the settings file again and tells the listeners of the secure storage, so the setup
    /// loads the profiles anew.
    /// </summary>
    public Task ReloadConfigurationAsync()
    {
        _settingsManager.Reload();
        _secureStorage.Reload();
        return Task.CompletedTask;
    }

    public Uri? ControllerUrl
    {
        get => _settingsManager.ControllerUrl;
        set => _settingsManager.ControllerUrl = value;
    }

    public string? PreferredAuthenticationCertificateName
    {
        get => _settingsManager.PreferredAuthenticationCertificateName;
        set => _settingsManager.PreferredAuthenticationCertificateName = value;
    }

    public Task RemoveControllerUrlAsync()
    {
        _settingsManager.ControllerUrl = null;
        return Task.CompletedTask;
    }

    public Task RemoveProfilesControlledByAdminCollectivesAsync()
    {
        _settingsManager.ProfilesControlledByAdminCollectives = null;
        return Task.CompletedTask;
    }

    public Task RemoveCredentialsAsync() => _secureStorage.RemoveCredentialsAsync(CredentialsId);

    public Task RemoveCaCertAsync(string hostname) => _secureStorage.RemoveCaCertificateAsync(hostname);

    public async Task RemoveAuthenticationCertificateNameAsync()
    {
        var name = _settingsManager.PreferredAuthenticationCertificateName;
        if (name != null)
        {
            await _secureStorage.RemoveClientCertificateAsync(AuthenticationCertificatePrefix + name).ConfigureAwait(false);
        }

        _settingsManager.PreferredAuthenticationCertificateName = null;
    }

    public Task StoreCredentialsAsync(Credentials credentials) => _secureStorage.StoreCredentialsAsync(credentials, CredentialsId);

    public Task<Credentials?> GetCredentialsAsync() => _secureStorage.FetchCredentialsAsync(CredentialsId);

    /// <summary>
    /// Opens the PKCS#12 file with its password and keeps it without one, under its subject's name,
    /// which becomes the preferred certificate.
    /// </summary>
    public async Task<string> StoreAuthenticationCertAsync(string authenticationCertificatePath, string? authenticationCertificatePassword)
    {
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(authenticationCertificatePath,
            authenticationCertificatePassword, X509KeyStorageFlags.Exportable);
        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        var pkcs12 = Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));
        await _secureStorage.StoreClientCertificateAsync(AuthenticationCertificatePrefix + name, pkcs12).ConfigureAwait(false);
        _settingsManager.PreferredAuthenticationCertificateName = name;
        return name;
    }

    public async Task<SecureCertificate?> GetAuthenticationCertAsync()
    {
        var name = _settingsManager.PreferredAuthenticationCertificateName;
        var pkcs12 = name == null
            ? null
            : await _secureStorage.FetchClientCertificateAsync(AuthenticationCertificatePrefix + name).ConfigureAwait(false);
        return pkcs12 == null ? null : new SecureCertificate(name!, pkcs12);
    }
}
