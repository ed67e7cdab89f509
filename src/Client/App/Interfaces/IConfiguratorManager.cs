/*
 * Describes how controller URL, credentials, CA certificates and authentication certificates are
 * stored, removed and read, mostly as async calls. Two members have defaults that implementers can
 * leave out.
 */
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface IConfiguratorManager
{
    Task ReloadConfigurationAsync();
    Uri? ControllerUrl { get; set; }
    string? PreferredAuthenticationCertificateName { get; set; }
    Task RemoveControllerUrlAsync();
    Task RemoveProfilesControlledByAdminCollectivesAsync();
    Task RemoveCredentialsAsync();
    Task RemoveCaCertAsync(string hostname);
    Task RemoveAuthenticationCertificateNameAsync();
    Task StoreCredentialsAsync(Credentials credentials);
    Task<string> StoreAuthenticationCertAsync(string authenticationCertificatePath, string? authenticationCertificatePassword);
    Task<Credentials?> GetCredentialsAsync();
    Task<SecureCertificate?> GetAuthenticationCertAsync();

    /// <summary>
    /// The default setter discards the value.
    /// </summary>
    public bool UseLocalComputerCertificateStore { set { } }

    /// <summary>
    /// The default returns a new empty list on every call.
    /// </summary>
    public Task<List<SecureCertificate>> GetLocalComputerCertificatesAsync() => Task.FromResult(new List<SecureCertificate>());
}
