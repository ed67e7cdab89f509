/*
 * Holds one controller's fetcher and forwards the controller's REST calls to it. InitializeAsync
 * or ReinitializeFetcherAsync builds a fetcher from the address, CA, override source address and
 * timeout, connects it, and only then swaps it in for the old one. CleanUp disposes it and clears
 * ControllerUrl. Every forwarding call goes through Fetcher, which throws until a connect has
 * succeeded, so one of the initialize calls must come first. A change of the override source
 * address only resets the live connection; the fetcher itself is kept.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The fetcher of one controller and its connection: made when the controller is initialized with
/// its CA, connected again when the override source address changes.
/// </summary>
public class ControllerCoreApi
{
    /// <summary>
    /// Read at each fetcher creation, so a new fetcher picks up the address current at that moment.
    /// </summary>
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly int _connectionTimeout;
    private IControllerFetcher? _fetcher;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
        // Subscribed for the object's whole life; while no fetcher is set, the reset does nothing
        // because ResetConnection is null-conditional.
        _overrideSrcIpProvider.OnOverrideSrcUpdated += ResetConnection;
    }

    /// <summary>
    /// True from the first successful connect until CleanUp; a failed connect leaves it as it was.
    /// </summary>
    public bool IsInitialized => _fetcher != null;

    public ControllerUrl? ControllerUrl { get; private set; }

    /// <summary>
    /// Every forwarding method below reads this, so each throws InvalidOperationException before
    /// any request while the controller is not initialized.
    /// </summary>
    private IControllerFetcher Fetcher => _fetcher ?? throw new InvalidOperationException("The controller is not initialized.");

    /// <summary>
    /// No API version is passed, so the factory gets null; ReinitializeFetcherAsync below passes a
    /// fixed one.
    /// </summary>
    public Task InitializeAsync(ControllerUrl controllerUrl, string caCertificate) =>
        ConnectFetcherAsync(controllerUrl, caCertificate, null);

    public Task ReinitializeFetcherAsync(ControllerUrl controllerUrl, int apiVersion, string caCertificate) =>
        ConnectFetcherAsync(controllerUrl, caCertificate, apiVersion);

    /// <summary>
    /// The old fetcher stays until the new one is connected.
    /// </summary>
    private async Task ConnectFetcherAsync(ControllerUrl controllerUrl, string? caCertificate, int? apiVersion)
    {
        // Built before the current fetcher is touched, so requests keep using the old connection
        // while this one connects.
        var fetcher = CreateFetcher(controllerUrl, caCertificate, apiVersion);
        try
        {
            await fetcher.ConnectAsync().ConfigureAwait(false);
        }
        catch
        {
            // A fetcher that fails to connect is disposed and the error rethrown; _fetcher and
            // ControllerUrl keep their previous values.
            fetcher.Dispose();
            throw;
        }

        // The old fetcher is disposed only after the new one is connected, and ControllerUrl is
        // set last so it always names the address of the fetcher in use.
        _fetcher?.Dispose();
        _fetcher = fetcher;
        ControllerUrl = controllerUrl;
    }

    private ControllerFetcher CreateFetcher(ControllerUrl controllerUrl, string? caCertificate, int? apiVersion)
    {
        // A ControllerUrl without an address fails here, before any fetcher or connection exists.
        var url = controllerUrl.Url ?? throw new InvalidOperationException("The controller has no address.");
        return new ControllerFetcher(RestFetcherFactory.Create(url, caCertificate, controllerUrl.Spa,
            _overrideSrcIpProvider.OverrideSrcIp, _connectionTimeout, apiVersion), url.Host);
    }

    /// <summary>
    /// Fetched over a connection of its own that trusts any server: the caller checks the CA's
    /// fingerprint before pinning it.
    /// </summary>
    public async Task<string> GetCaCertificateAsync(ControllerUrl controllerUrl)
    {
        // With no CA and no API version; this temporary fetcher never replaces _fetcher and is
        // disposed when the method returns.
        using var fetcher = CreateFetcher(controllerUrl, null, null);
        await fetcher.ConnectAsync().ConfigureAwait(false);
        // The null-forgiving operator only silences the compiler: a null from the fetcher reaches
        // the caller as null.
        return (await fetcher.GetCaCertificateAsync().ConfigureAwait(false))!;
    }

    public void CleanUp()
    {
        _fetcher?.Dispose();
        _fetcher = null;
        ControllerUrl = null;
    }

    public void ResetConnection() => _fetcher?.ResetConnection();

    /// <summary>
    /// Like the other wrappers that use the null-forgiving operator, this passes a null result
    /// through despite the non-nullable return type.
    /// </summary>
    public async Task<ProviderNameObject> GetIdentityProviderByNameAsync(string name) =>
        (await Fetcher.GetProviderByNameAsync(name).ConfigureAwait(false))!;

    public async Task<ProviderNameObject> GetIdentityProviderByIdAsync(Guid id) =>
        (await Fetcher.GetProviderByIdAsync(id).ConfigureAwait(false))!;

    public Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken,
        string? onBoardingCookie) => Fetcher.GetClaimsTokenAsync(provider, deviceInfo, claimsToken, onBoardingCookie);

    public Task<AuthorizationData> AuthorizeAsync(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken) =>
        Fetcher.AuthorizeAsync(claimsToken, deviceClaimsToken);

    public async Task<ClaimsToken> RefreshClaimsTokenAsync(ClaimsToken claimsToken) =>
        (await Fetcher.RefreshClaimsTokenAsync(claimsToken).ConfigureAwait(false))!;

    public Task<IOtpSeed?> InitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId, string password) =>
        Fetcher.InitializeOtpSeedAsync(claimsToken, providerId, password);

    public async Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo) =>
        (await Fetcher.InitializeOnBoardingOtpSeedAsync(provider, deviceInfo).ConfigureAwait(false))!;

    public Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo,
        string otp, string? state, int extraTimeout) =>
        Fetcher.OnBoardWithOtpAsync(provider, claimsToken, deviceInfo, otp, state, extraTimeout);

    public async Task<ClaimsToken> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken claimsToken, OtpRequestInformation info) =>
        (await Fetcher.GetOtpAuthenticationClaimsTokenAsync(claimsToken, info).ConfigureAwait(false))!;

    public async Task<ClaimsToken> GetEnterPasswordClaimsTokenAsync(ClaimsToken claimsToken, EnterPasswordInfo info) =>
        (await Fetcher.GetEnterPasswordClaimsTokenAsync(claimsToken, info).ConfigureAwait(false))!;

    public Task UploadLogsAsync(ClaimsToken claimsToken, string zipPath, string id, string hostname) =>
        Fetcher.UploadLogsAsync(claimsToken, zipPath, id, hostname);

    public async Task<string> SignVpnCertificateAsync(ClaimsToken claimsToken, string publicKey) =>
        (await Fetcher.SignVpnCertificateAsync(claimsToken, publicKey).ConfigureAwait(false))!;

    public async Task<string> GetNextCaCertificateAsync(ClaimsToken claimsToken) =>
        (await Fetcher.GetNextCaCertificateAsync(claimsToken).ConfigureAwait(false))!;

    public async Task<List<DeviceScriptFileContract>> DownloadScriptsAsync(ClaimsToken claimsToken, IEnumerable<string> scripts) =>
        (await Fetcher.DownloadScriptsAsync(claimsToken, scripts).ConfigureAwait(false))!;

    public Task LogOutAsync(ClaimsToken claimsToken) => Fetcher.LogOutAsync(claimsToken);
}
