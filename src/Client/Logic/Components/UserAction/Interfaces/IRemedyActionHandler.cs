using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller's side of a remedy: a one-time password or the password asked again.
/// </summary>
public interface IRemedyActionHandler
{
    Task<(bool success, IOtpSeed seed)> InitializeOtpSeedAsync(IdentityProvider identityProvider, Guid providerId);
    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);
    Task<(bool result, ErrorMessage errorMessage)> ValidateEnterPasswordAsync(EnterPasswordInfo info);
}
