/*
 * User-facing error and prompt texts, kept as string constants so the code that raises an error
 * and the code that shows or tests for it share one text.
 */
namespace Shared.Client.Resources;

/// <summary>
/// Texts shown to the user. Callers compare by these constants.
/// </summary>
public static class DisplayMessages
{
    public const string ApiIncompatibleError = "This client version is not compatible with the controller. Please update the client.";
    public const string CertificateFailed = "The certificate could not be used to sign in.";
    public const string ControllerConnectionError = "Could not connect to the controller.";
    public const string CouldNotEstablishConnection = "Could not establish a connection. Please check your network.";
    public const string InternalError = "An internal error occurred.";
    public const string InvalidCertificateError = "The controller's certificate does not match the profile.";
    public const string InvalidClaimsToken = "The session is no longer valid. Please sign in again.";
    public const string InvalidControllerUrl = "The profile link is not valid.";
    public const string InvalidIdentityProvider = "The identity provider was not found on the controller.";
    /// <summary>
    /// AuthenticationDisplayMessages uses this as its default AuthenticationFailed text, so a kind
    /// of sign-in that sets no text of its own shows this credentials message when it fails.
    /// </summary>
    public const string InvalidPassword = "The user name or password is not correct.";
    public const string LicenseError = "The controller's license does not allow more users.";
    public const string LoginFailed = "Sign-in failed.";
    public const string NoEntitlementToken = "No entitlements were received from the controller.";
    public const string NotAController = "The address does not belong to a controller.";
    public const string OnBoardingFailedError = "On-boarding failed.";
    public const string PleaseContactYourAdministrator = "Please contact your administrator.";
    public const string InvalidOtp = "The one-time password is not correct.";
    public const string PushOtpFailed = "The sign-in was not approved on your device.";
    public const string Fido2OtpFailed = "The security key was not accepted.";
    /// <summary>
    /// CertificateIdentityProvider throws an ErrorMessageException with this text when SignedData
    /// is asked for a proof and no certificate was chosen. Its sign-in contract skips signing in
    /// that case and goes out unsigned rather than raising this.
    /// </summary>
    public const string NoAuthenticationCertificate = "No authentication certificate is there to sign in with.";
    public const string OnBoardingOtpNeedsUi = "This device is on-boarded with a one-time password, which only the UI can give.";
    public const string ProfilesControlledByAdmin = "Profiles of this collective are controlled by your administrator.";
    public const string SamlFailed = "Sign-in with the identity provider failed.";
}
