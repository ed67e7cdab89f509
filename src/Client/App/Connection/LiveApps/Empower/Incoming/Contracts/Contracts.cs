/*
 * Plain settable types that the UI's calls are read into, one per shape of input. Types that
 * answer a pending action derive from RespondGenericContract, so RespondContractLogic can take the
 * action's Id from any of them. The empty ones carry nothing; the call's kind alone decides what
 * happens.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// What the UI sends with its calls, one contract per kind of input.
/// </summary>
public class EmptyContract
{
}

public class VerifyUserApprovalContract
{
}

public class RespondGenericContract
{
    /// <summary>
    /// Names the pending user action being answered; a null Id makes UserAction refuse the call
    /// with LocalRpcException.
    /// </summary>
    public string? Id { get; set; }
}

public class MessageOfTheDayContract : RespondGenericContract
{
}

public class UserActionContract : RespondGenericContract
{
}

public class AppCancelledContract : RespondGenericContract
{
}

public class AppTriggeredContract : RespondGenericContract
{
    /// <summary>
    /// May be null; it is passed to AppTriggered as given.
    /// </summary>
    public Guid? LiveAppInstance { get; set; }
}

public class RespondReasonContract : RespondGenericContract
{
    public string? Reason { get; set; }
}

public class RespondCredentialsContract : RespondGenericContract
{
    public string? Password { get; set; }
}

public class RespondCertificatePinContract : RespondGenericContract
{
    public string? Pin { get; set; }
}

public class RespondMfaContract : RespondGenericContract
{
    public string? Pin { get; set; }
}

public class SetProfileContract
{
    public string? Profile { get; set; }
}

public class SetAutoStartContract
{
    public bool AutoStart { get; set; }
}

public class SetAutoSamlContract
{
    public bool AutoSaml { get; set; }
}

public class SetPinCachingContract
{
    public bool PinCaching { get; set; }
}

public class SetLocaleContract
{
    public string? Locale { get; set; }
}

public class UrlContract
{
    public string? Url { get; set; }
    /// <summary>
    /// Null leaves ShouldAutoLogin unchanged; true or false overwrites it.
    /// </summary>
    public bool? AutoLogin { get; set; }
}

public class LoginCredentialsContract
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool RememberMe { get; set; }
    public bool UseStoredCredentials { get; set; }
}

public class LoginSamlContract
{
    public bool SwitchUser { get; set; }
    public Guid? LiveAppInstance { get; set; }
}

public class LoginCertificateContract
{
    /// <summary>
    /// Null keeps the thumbprint the pending certificate action already has.
    /// </summary>
    public string? Thumbprint { get; set; }
    public string? Pin { get; set; }
    /// <summary>
    /// When true, the pending certificate sign-in is cancelled and the other fields are ignored.
    /// </summary>
    public bool CancelPin { get; set; }
    public bool Refresh { get; set; }
}

public class LoginMfaCodeContract
{
    public string? Pin { get; set; }
}

public class SetSystemInformationContract
{
    public string? Locale { get; set; }
    public string? Os { get; set; }
    public string? DeviceId { get; set; }
    public View.BrowserInformation? Browser { get; set; }
    public string? Host { get; set; }
}
