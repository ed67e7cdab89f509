/*
 * Drives the certificate sign-in action for ConnectLoginHandler. DefaultActionDataAsync lists the
 * certificates to choose from. HandleInputAsync resolves the choice, applies any PIN, signs in,
 * and then either finishes or asks for input again with an error. The PIN is dropped on cancel and
 * on sign-in errors.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Telemetry;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Signs in with an authentication certificate: the configured one, or one of the machine's that
/// the user picks and opens with its PIN. The PIN is kept only with PinCaching. The headless
/// service signs in by itself with the configured certificate.
/// </summary>
public class CertificateLoginHandler(
    IActionCenter actionCenter,
    AppSettings appSettings,
    IControllerLoginApi controllerLoginApi,
    LoginData loginData,
    SigninTelemetryScope signinTelemetry,
    IConfiguratorManager configuratorManager,
    bool headless,
    CertificateIdentityProvider provider)
    : ConnectLoginHandler<CertificateLoginAction>(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
{
    /// <summary>
    /// Filled by DefaultActionDataAsync; HandleInputAsync looks up the user's choice only in this
    /// list.
    /// </summary>
    private List<SecureCertificate> _certificates = [];

    protected override Task HandleCancelAsync(CertificateLoginAction action)
    {
        // Cancelling drops the PIN of the certificate set on the provider.
        provider.SecureCertificate?.RemoveCertificatePin();
        return Task.CompletedTask;
    }

    protected override async Task DefaultActionDataAsync(CertificateLoginAction action)
    {
        var configured = await configuratorManager.GetAuthenticationCertAsync().ConfigureAwait(false);
        // The configured certificate comes first; OfType drops it when none is configured, so the
        // list may hold only the machine's certificates.
        _certificates = new[] { configured }.OfType<SecureCertificate>()
            .Concat(await configuratorManager.GetLocalComputerCertificatesAsync().ConfigureAwait(false)).ToList();
        // A locked certificate gets a null thumbprint, so it can be chosen only by its name.
        action.Certificates = _certificates.Select(certificate => new CertificateChoice(certificate.Name, Thumbprint(certificate))).ToList();
    }

    /// <summary>
    /// The headless service always signs in by itself; otherwise this needs auto-login allowed and
    /// a certificate already set on the provider.
    /// </summary>
    protected override Task<bool> CanAutoLoginAsync(bool allowAutoLogin) =>
        Task.FromResult(headless || (allowAutoLogin && provider.SecureCertificate != null));

    protected override void RemoveErrorMessages(CertificateLoginAction action)
    {
        action.ErrorMessage = null;
    }

    protected override async Task HandleInputAsync(CertificateLoginAction action)
    {
        // A refresh reloads the list and shows the action again without trying to sign in.
        if (action.Refresh)
        {
            action.Refresh = false;
            await DefaultActionDataAsync(action).ConfigureAwait(false);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // With no choice, the provider's certificate is used, else the first listed; a choice
        // matches either the name or the thumbprint.
        var certificate = action.Thumbprint == null
            ? provider.SecureCertificate ?? _certificates.FirstOrDefault()
            : _certificates.FirstOrDefault(c => c.Name == action.Thumbprint || Thumbprint(c) == action.Thumbprint);
        if (certificate == null)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.NoAuthenticationCertificate);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        if (action.Pin != null)
        {
            certificate.Pin = SecureBytes.FromString(action.Pin);
            // The PIN text is cleared from the action once it is copied into the certificate.
            action.Pin = null;
        }

        provider.SecureCertificate = certificate;
        try
        {
            // LoginAsync reads the certificate from the provider, which is why it is set just
            // above.
            await LoginAsync().ConfigureAwait(false);
            if (!AppSettings.PinCaching)
            {
                certificate.RemoveCertificatePin();
            }

            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            return;
        }
        catch (CollectiveFailoverPendingException)
        {
            Debug.Log.Info("Certificate sign-in aborted due to collective failover.");
            return;
        }
        catch (IOErrorMessageException e) when (AutoLoginOngoing)
        {
            // The controller could not be reached: the sign-in by itself ends and is tried again.
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action, true).ConfigureAwait(false);
            throw;
        }
        catch (ErrorMessageException e)
        {
            // Any other sign-in error drops the PIN, so a wrong one is not tried again, and the
            // action is shown with the error below.
            certificate.RemoveCertificatePin();
            action.ErrorMessage = e.ErrorMessage;
        }

        await RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// Null while a PIN locks the certificate.
    /// </summary>
    private static string? Thumbprint(SecureCertificate certificate)
    {
        try
        {
            // Loaded with no password, so a PIN-protected PKCS#12 fails here with
            // CryptographicException, giving null.
            using var x509 = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(certificate.Base64EncodedPkcs12), null);
            return x509.Thumbprint;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
