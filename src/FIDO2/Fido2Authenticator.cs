using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.FIDO2;

/// <summary>
/// The security key: its key pair is made at first use and kept in the secure storage, opened by
/// its PIN, and signs the controller's challenge.
/// </summary>
public class Fido2Authenticator(ISecureStorage secureStorage)
{
    private const string KeyName = "fido2-authenticator";

    public async Task<string> SignAsync(FIDO2Otp seed, string? pin)
    {
        var key = await secureStorage.FetchClientCertificateAsync(KeyName).ConfigureAwait(false);
        if (key == null && Fido2Wrapper.shim_fido2_make_key(pin) is { } newKey)
        {
            await secureStorage.StoreClientCertificateAsync(KeyName, newKey).ConfigureAwait(false);
            key = newKey;
        }

        return (key == null ? null : Fido2Wrapper.shim_fido2_sign(key, pin, seed.Challenge, seed.IsRegistrationFlow))
               ?? throw new ErrorMessageException(DisplayMessages.Fido2OtpFailed);
    }
}
