using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

public interface IControllerLoginApi : IDisposable
{
    /// <summary>
    /// Pins the controller's CA (checked against the fingerprint, or the next one) and resolves the
    /// identity provider by name. Returns the provider, the CA certificate fetched (null when it was
    /// already loaded) and the fingerprint that it matched.
    /// </summary>
    Task<(IdentityProvider, string?, string?)> InitializeControllerAsync(ControllerUrl controllerUrl,
        string? caFingerprint = null, string identityProviderName = "", string? nextCaFingerprint = null);

    bool IsControllerInitialized();

    /// <summary>
    /// Claims token, entitlement tokens and client certificate, in that order.
    /// </summary>
    Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);

    Task<ProviderNameObject?> GetProviderDetailsAsync(string providerName);

    Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync();

    Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);
}
