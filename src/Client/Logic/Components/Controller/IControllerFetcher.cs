/*
 * Declares the REST requests bound to one controller, which ControllerCoreApi wraps. A fetcher is
 * connected with ConnectAsync before ControllerCoreApi keeps it, and Dispose releases it when it
 * is replaced or cleaned up. Calls after sign-in take the claims token as an argument. Many calls
 * declare nullable results, which the wrapper passes on under non-nullable types.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller's REST requests, bound to one controller.
/// </summary>
public interface IControllerFetcher : IDisposable
{
    Task ConnectAsync();
    /// <summary>
    /// Called when the override source address changes, to drop the live connection without
    /// replacing the fetcher.
    /// </summary>
    void ResetConnection();
    Task<IOtpSeed?> InitializeOtpSeedAsync(ClaimsToken claimsToken, Guid providerId, string password);
    Task<AuthenticationData> GetClaimsTokenAsync(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie);
    /// <summary>
    /// Null is treated by the token loop as a failed refresh, which falls back to a full sign-in or
    /// renewal.
    /// </summary>
    Task<ClaimsToken?> RefreshClaimsTokenAsync(ClaimsToken claimsToken);
    Task<AuthorizationData> AuthorizeAsync(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken);
    Task<IOtpSeed?> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider, DeviceInfo deviceInfo);
    Task<AuthenticationData> OnBoardWithOtpAsync(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string otp,
        string? onBoardingRadiusState, int extraTimeout);
    Task<ClaimsToken?> GetOtpAuthenticationClaimsTokenAsync(ClaimsToken claimsToken, OtpRequestInformation info);
    Task<ClaimsToken?> GetEnterPasswordClaimsTokenAsync(ClaimsToken claimsToken, EnterPasswordInfo info);
    Task<string?> SignVpnCertificateAsync(ClaimsToken claimsToken, string publicKey);
    /// <summary>
    /// Takes no token: it is used on a fetcher made without a CA, before a CA is pinned.
    /// </summary>
    Task<string?> GetCaCertificateAsync();
    Task<string?> GetNextCaCertificateAsync(ClaimsToken claimsToken);
    Task<ProviderNameObject?> GetProviderByNameAsync(string name);
    Task<ProviderNameObject?> GetProviderByIdAsync(Guid id);
    Task<List<DeviceScriptFileContract>?> DownloadScriptsAsync(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);
    Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname);
    Task LogOutAsync(ClaimsToken claimsToken);
}
