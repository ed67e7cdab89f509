/*
 * Obtains and caches the CA and VPN certificates a client needs for a controller, reading them
 * from secure storage first and falling back to the controller. Both certificate properties raise
 * update events when assigned, so listeners learn of new certificates, though the CA event fires
 * only on a real change. A VPN certificate is made by generating an RSA key pair, having the
 * controller sign its public key and combining both through the SSL provider before the result is
 * stored. The class also removes stored client certificates, clears the VPN certificate on logout
 * and builds SPA settings from an entitlement token.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Base.Primitives;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.Exceptions;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Telemetry;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    private readonly ISecureStorage _secureStorage;
    private readonly ITokenProvider _tokenProvider;
    private string? _caCertificate;
    private string? _vpnCertificate;
    private readonly ISslProvider _sslProvider;

    /// <summary>
    /// Uses a default SslProvider, while the other constructor lets callers supply their own.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
        : this(secureStorage, tokenProvider, new SslProvider())
    {
    }

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider,
        ISslProvider sslProvider)
    {
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _sslProvider = sslProvider;
    }

    public event VpnCertificateInfoUpdated? OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated? OnCaCertificateUpdated;

    public string? CaCertificate
    {
        get => _caCertificate;
        set
        {
            // Assigning the same value again raises no event.
            if (_caCertificate == value) return;
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }

    public string? VpnCertificate
    {
        get => _vpnCertificate;
        private set
        {
            // Unlike the CA certificate, every assignment raises the event, even when the value is
            // unchanged or null.
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Set to VpnCert to make RetrieveVpnCertificateAsync ignore a stored certificate; it is reset
    /// to NoUpdate after a successful signing.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    /// <summary>
    /// Retrieves the CA certificate for the given controller.
    ///
    /// The certificate is taken from secure storage if present; null is returned in that case.
    /// Otherwise, if Protection Profiles mode is enabled, the connection is aborted; if it is not
    /// enabled, the certificate is fetched from the controller and returned.
    /// </summary>
    /// <exception cref="CertificateInvalidException">When the CA certificate is invalid or unavailable</exception>
    public async Task<string?> RetrieveCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher,
        ISecureStorage storage, bool throwIfNotStoredInSystem)
    {
        var result = await storage.FetchCaCertificateAsync(controllerUrl.Url?.Host, throwIfNotStoredInSystem)
            .ConfigureAwait(false);
        if (!string.IsNullOrEmpty(result))
        {
            Log.Info("CA certificate found in the storage for '" + controllerUrl.Url?.Host + "'.");
            CaCertificate = result;
            // Null here tells the caller the certificate came from storage; only a certificate
            // fetched from the controller is returned.
            return null;
        }
        else if (throwIfNotStoredInSystem)
        {
            Log.Warn(
                "No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        var cert = await fetcher.GetCaCertificateAsync(controllerUrl).ConfigureAwait(false);
        CaCertificate = cert;
        return CaCertificate;
    }

    public async Task RetrieveNextCaCertificateAsync(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info("Checking next CA certificate.");
            var nextCert = await fetcher.GetNextCaCertificateAsync().ConfigureAwait(false);
            // A null reply and a not-found response both mean there is no next certificate, while
            // any other exception reaches the caller.
            if (nextCert == null)
            {
                Log.Info("No next CA certificate returned. Nothing to store.");
                return;
            }

            var host = controllerUrl.Url?.Host;
            // Storage is keyed by host, so without a host the certificate is not kept.
            if (host == null)
            {
                Log.Info("No host name to associate with certificate; skipping.");
                return;
            }

            Log.Info("Received a next CA certificate. Storing it.");
            await _secureStorage.StoreNextCaCertificateAsync(host, nextCert).ConfigureAwait(false);
        }
        catch (HttpNotFoundException)
        {
            Log.Info($"No next CA certificate in the system.");
        }
    }

    /// <summary>
    /// Retrieves and stores the VPN certificate for the given controller
    /// </summary>
    public async Task<bool> RetrieveVpnCertificateAsync(IVpnCertificateFetcher fetcher, ISecureStorage storage,
        string? storageName)
    {
        var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
        var previousCertificate = await storage.FetchClientCertificateAsync(storageName).ConfigureAwait(false);
        // An empty stored value counts as missing, and a stored certificate is reused unless a VPN
        // certificate update is forced.
        if (!string.IsNullOrEmpty(previousCertificate) &&
            CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = previousCertificate;
            Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
            return true;
        }

        Log.Info(VpnCertificate == null
            ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
            : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");
        // Key generation is wrapped in a telemetry activity, and the pair's public key is what the
        // controller is asked to sign.
        var newRsaKeyPair =
            StratusTelemetry.RunActivityWithCurrentMetadata("evsatix.signin.vpn_certificate.generate_key_pair",
                _sslProvider.GenerateKeyPair);
        Log.Info(
            "A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");
        var (success, signedVpnCertificate) =
            await SignVpnCertificateAsync(newRsaKeyPair.PublicKey, fetcher).ConfigureAwait(false);
        if (!success || signedVpnCertificate == null)
        {
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            // Restored through the field, so no update event fires for the fallback value, which
            // may be null or empty.
            _vpnCertificate = previousCertificate;
            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(signedVpnCertificate);

        // Cleared only after signing succeeds, so a failed attempt leaves a forced update pending
        // for the next call.
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

        Log.Info($"VPN certificate retrieved for {distinguishedName}.");

        // The signed certificate is combined with the locally generated key pair; the setter
        // raises the update event before the result is stored under storageName.
        VpnCertificate = _sslProvider.CreateCertificate(newRsaKeyPair, signedVpnCertificate);
        await _secureStorage.StoreClientCertificateAsync(storageName, VpnCertificate).ConfigureAwait(false);
        return true;
    }

    private static async Task<(bool, string?)> SignVpnCertificateAsync(string rsaPublicKey,
        IVpnCertificateFetcher fetcher)
    {
        var signedVpnCertificate = await fetcher.SignVpnCertificateAsync(rsaPublicKey).ConfigureAwait(false);
        // Success is simply a non-null reply, and the tuple lets the caller check both together.
        return (signedVpnCertificate != null, signedVpnCertificate);
    }

    public async Task RemoveClientCertificateAsync(ControllerUrl controllerUrl)
    {
        if (_tokenProvider.ClaimsToken == null)
        {
            return;
        }

        // The storage name combines the controller URL and the signed-in distinguished name, which
        // is why nothing is removed without a claims token.
        string name = ControllerCertificate.CreateCertificateStorageName(controllerUrl,
            _tokenProvider.ClaimsToken.Info.DistinguishedName);
        await _secureStorage.RemoveClientCertificateAsync(name).ConfigureAwait(false);
    }

    public void CleanLoginTokens()
    {
        // Only the VPN certificate is cleared, raising its update event, while the CA certificate
        // stays.
        VpnCertificate = null;
    }

    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spa = new SpaConfig();
        // Without a SPA key the returned config keeps its default values, and the site Id stands
        // in when no key name is given.
        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            spa.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spa.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return spa;
    }
}
