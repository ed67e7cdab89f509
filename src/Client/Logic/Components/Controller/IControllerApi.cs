/*
 * Declares the controller operations the logic layer calls, on top of fetching CA certificates.
 * Unlike the fetcher calls, none of these take a claims token, so the implementation must supply
 * the tokens it holds.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller's business calls, with the tokens they keep.
/// </summary>
public interface IControllerApi : ICaCertificateFetcher
{
    bool IsInitialized { get; }
    Task InitializeAsync(ControllerUrl controllerUrl, string caCertificate);
    /// <summary>
    /// The token loop only logs when this returns true.
    /// </summary>
    Task<bool> MigrateNextCaCertificateAsync();
    Task<ProviderNameObject> FetchIdentityProviderByNameAsync(string name);
    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);
    Task<AuthorizationData> UpdateEntitlementTokensAsync();
    Task<bool> UpdateVpnCertificateAsync();
    /// <summary>
    /// The isCanceled callback lets the caller stop a pending validation.
    /// </summary>
    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);
    Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync(IdentityProvider provider);
    void CleanUp();
}
