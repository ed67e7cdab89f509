using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void VpnCertificateInfoUpdated();

public delegate void CaCertificateInfoUpdated();

public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert
}

/// <summary>
/// The controller's CA and the client certificate of one session.
/// </summary>
public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated? OnVpnCertificateUpdated;
    event CaCertificateInfoUpdated? OnCaCertificateUpdated;
    string? CaCertificate { get; set; }
    string? VpnCertificate { get; }
    CertificationForceUpdate CertificationForceUpdate { get; set; }
    Task<string?> RetrieveCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);
    Task RetrieveNextCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);
    Task<bool> RetrieveVpnCertificateAsync(IVpnCertificateFetcher fetcher, ISecureStorage storage, string? storageName);
    Task RemoveClientCertificateAsync(ControllerUrl controllerUrl);
    void CleanLoginTokens();
    SpaConfig GetSpa(EntitlementToken entitlementToken);
}

/// <summary>
/// The tokens of one session.
/// </summary>
public interface ITokenProvider
{
    ClaimsToken? ClaimsToken { get; set; }
    AuthenticationData? AuthenticationData { get; set; }
    AuthorizationData? AuthorizationData { get; set; }
    TokenValidity ClaimsTokenValidity { get; set; }
    TokenValidity EntitlementTokensValidity { get; set; }
    event Action<AuthenticationData?>? OnClaimsTokenUpdated;
    event Action? OnClaimsTokenExpired;
    event Func<AuthorizationData?, Task>? OnEntitlementTokensUpdated;
    EntitlementToken? GetEntitlementToken(string? siteName);
    void CleanUp();

    /// <summary>
    /// The claims token with this id is to be refreshed; false when it is not the current one.
    /// </summary>
    bool RefreshClaimsToken(string? tokenId);

    /// <summary>
    /// The token with this id expires in timeLeft seconds (0: now); false when no token has the id.
    /// </summary>
    bool UpdateTokenId(string? tokenId, int timeLeft);

    /// <summary>
    /// A site's gateway list changed in its entitlement token.
    /// </summary>
    void GatewaysUpdated();

    /// <summary>
    /// A log package a gateway asked for, waiting to be uploaded to the controller.
    /// </summary>
    (string DebugName, string Id, string Hostname, string? FilePath)? SendLogs { get; set; }
}

/// <summary>
/// The device's claims as the gateways get them.
/// </summary>
public interface IDeviceClaimsTokenConsumer
{
    DeviceClaimsToken? DeviceClaimsToken { get; }
    event Action<DeviceClaimsToken?>? DeviceClaimsUpdated;
}

/// <summary>
/// Whether the sites are suspended, which holds back the controller's device claims too.
/// </summary>
public interface ISiteStatusProvider
{
    bool Suspended { get; set; }
}

public interface ICaCertificateFetcher
{
    Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl);
    Task<string> GetNextCaCertificateAsync();
}

public interface IVpnCertificateFetcher
{
    Task<string> SignVpnCertificateAsync(string rsaPublicKey);
}

/// <summary>
/// Key pairs and the PKCS#12 made of a key and its signed certificate.
/// </summary>
public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();
    string CreateCertificate(RsaKeyPair keyPair, string signedCertificate);
}
