using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller.Types;

public class PostAuthenticationResponse
{
    public PasswordWarningContract? PasswordWarning { get; set; }
}

/// <summary>
/// The password expires soon.
/// </summary>
public class PasswordWarningConsumable(string? message, DateTime? expires) : IConsumable
{
    public string? Message { get; } = message;
    public DateTime? Expires { get; } = expires;
}

/// <summary>
/// The controller's message of the day.
/// </summary>
public class MotdConsumable(string? host, string message, bool fullScreen) : IConsumable
{
    public string? Host { get; } = host;
    public string Message { get; } = message;
    public bool FullScreen { get; } = fullScreen;

    public static IConsumable GetFullScreen(string? host, string message) => new MotdConsumable(host, message, true);
}

/// <summary>
/// The controller asks for a one-time password to renew the sign-in.
/// </summary>
public class RenewalMfaConsumable(string? otpMessage, Func<PostAuthenticationResponse, Task> onSuccess, Action onExpired,
    Action onFailed, Func<Task> onFailover) : IConsumable
{
    public string? OtpMessage { get; } = otpMessage;
    public Func<PostAuthenticationResponse, Task> OnSuccess { get; } = onSuccess;
    public Action OnExpired { get; } = onExpired;
    public Action OnFailed { get; } = onFailed;
    public Func<Task> OnFailover { get; } = onFailover;
}

/// <summary>
/// The sign-in must be renewed through the user; onDone runs once the user has done it.
/// </summary>
public class TokenRenewalConsumable(Action onDone) : IConsumable
{
    public Action OnDone { get; } = onDone;
}

public static class ControllerCertificate
{
    /// <summary>
    /// A client certificate is kept per controller and user: "host:port/distinguished name".
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl? controllerUrl, string? distinguishedName) =>
        $"{controllerUrl?.Url?.Host}:{controllerUrl?.Url?.Port}/{distinguishedName}";
}

/// <summary>
/// On-boarding cookies are kept per CA, user and device; the key starts with the CA's prefix, so
/// the cookies move with the CA.
/// </summary>
public static class ControllerOnBoarding
{
    public static string GetOnBoardingPrefix(string caCertificate) => caCertificate.GetSha256ThumbprintLower() + "/";

    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, IdentityProvider identityProvider, DeviceInfo deviceInfo) =>
        DistinguishedOnBoardingCookieKey(caCertificate, (identityProvider as CredentialProvider)?.Credentials?.Username, deviceInfo);

    /// <summary>
    /// Null without a CA or a user name.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, string? username, DeviceInfo deviceInfo)
    {
        if (string.IsNullOrEmpty(caCertificate) || string.IsNullOrEmpty(username))
        {
            return null;
        }

        return GetOnBoardingPrefix(caCertificate) + username + "/" + deviceInfo.DeviceId;
    }
}

public static class ControllerOtp
{
    public static string GetOtpErrorMessage(bool push, bool fido2, bool invalidInput)
    {
        if (!invalidInput)
        {
            return DisplayMessages.InternalError;
        }

        return push ? DisplayMessages.PushOtpFailed : fido2 ? DisplayMessages.Fido2OtpFailed : DisplayMessages.InvalidOtp;
    }
}
