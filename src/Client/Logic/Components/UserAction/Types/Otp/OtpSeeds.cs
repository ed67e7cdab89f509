namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// How the controller wants the second factor enrolled or answered.
/// </summary>
public interface IOtpSeed
{
}

public abstract class OtpSeedWithTimeout(int? timeout) : IOtpSeed
{
    public int? Timeout { get; } = timeout;
}

/// <summary>
/// A TOTP secret to add to an authenticator app.
/// </summary>
public class SecretOtp(string secret, string? barcode, string otpAuthUrl, string inputType) : IOtpSeed
{
    public string Secret { get; } = secret;
    public string? Barcode { get; } = barcode;
    public string OtpAuthUrl { get; } = otpAuthUrl;
    public string InputType { get; } = inputType;
}

public class RadiusChallenge(string? message, string? state, int? timeout, string inputType) : OtpSeedWithTimeout(timeout)
{
    public string? Message { get; } = message;
    public string? State { get; } = state;
    public string InputType { get; } = inputType;

    /// <summary>
    /// The state to send back with the answer, for a RADIUS challenge.
    /// </summary>
    public static string? OnBoardingState(IOtpSeed? seed) => (seed as RadiusChallenge)?.State;
}

public class PushOtp(bool sendPassword, int? timeout) : OtpSeedWithTimeout(timeout)
{
    public bool SendPassword { get; } = sendPassword;
}

public class FIDO2Otp(string challenge, bool isRegistrationFlow) : IOtpSeed
{
    public string Challenge { get; } = challenge;
    public bool IsRegistrationFlow { get; } = isRegistrationFlow;
}

/// <summary>
/// Already enrolled: only the code is asked for.
/// </summary>
public class NoSeed(string? inputType) : IOtpSeed
{
    public string? InputType { get; } = inputType;
}
