/*
 * REST bodies for the controller. They cover the authentication and authorization responses,
 * on-demand claims and device script checks, and the requests for sign-in, OTP setup, OTP and
 * password answers, public keys and certificates. Only VerifiedDnsNamesContract carries
 * attributes, so the other JSON names come from the serializer's naming policy.
 */
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Contracts;

// The controller's REST bodies; on the wire the names are snake_case.

public class AuthenticationResponseContract
{
    public string? ClaimsToken { get; set; }
    /// <summary>
    /// The lists default to empty, so a response without them deserializes to empty lists rather
    /// than null.
    /// </summary>
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = [];
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = [];
    /// <summary>
    /// JWT strings whose payloads deserialize into VerifiedDnsNamesContract.
    /// </summary>
    public List<string> VerifiedDnsNamesJwts { get; set; } = [];
    public string? OnBoardingCookie { get; set; }
    public List<string> DnsServers { get; set; } = [];
    public List<string> DnsSearchDomains { get; set; } = [];
    public bool BlockLocalDnsRequests { get; set; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }
    public PasswordWarningContract? PasswordWarning { get; set; }
    /// <summary>
    /// 0 when the field is absent.
    /// </summary>
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}

public class AuthorizationResponseContract
{
    public List<string> EntitlementTokens { get; set; } = [];
    public string? ClaimsToken { get; set; }
    public List<RingfenceRuleContract> RingfenceRules { get; set; } = [];
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
    public ControllerDefinedClientSettings? ClientSettings { get; set; }
    public ProfileSettingsContract? ProfileSettings { get; set; }
    public string? HelpUrl { get; set; }
    public string? MessageOfTheDay { get; set; }
    public string? ClientUpdateUrl { get; set; }
    public bool ForceClientUpdate { get; set; }
}

public class OnDemandClaimContract
{
    public string? Command { get; set; }
    public string? Name { get; set; }
    public List<string> Arguments { get; set; } = [];

    /// <summary>
    /// Command "run" with Name "disk" prints "run disk"; the arguments are left out.
    /// </summary>
    public override string ToString() => $"{Command} {Name}";
}

public class DeviceScriptChecksumContract
{
    public string? Name { get; set; }
    public string? Sha256 { get; set; }

    /// <summary>
    /// Prints the name followed by the hash in parentheses.
    /// </summary>
    public override string ToString() => $"{Name} ({Sha256})";
}

public class DeviceScriptFilesContract
{
    public List<DeviceScriptFileContract> Data { get; set; } = [];
}

public class DeviceScriptFileContract
{
    public string? Name { get; set; }
    public string? Content { get; set; }
}

public class PasswordWarningContract
{
    public string? Message { get; set; }
    /// <summary>
    /// Null when no expiry is sent.
    /// </summary>
    public DateTime? Expires { get; set; }
}

public class RingfenceRuleContract
{
    public string? Name { get; set; }
    public List<string> Applications { get; set; } = [];
}

/// <summary>
/// The payload of a Verified DNS Names JWT.
/// </summary>
public class VerifiedDnsNamesContract
{
    /// <summary>
    /// The JWT "exp" claim in Unix seconds.
    /// </summary>
    [JsonPropertyName("exp")]
    public long ExpiresAt { get; set; }

    /// <summary>
    /// Ignored by the serializer and computed on each read as UTC; 86400 gives one day after the
    /// Unix epoch.
    /// </summary>
    [JsonIgnore]
    public DateTime Expiration => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt).UtcDateTime;

    /// <summary>
    /// Names and Hashes stay null when absent, unlike the lists in the response contracts.
    /// </summary>
    public List<string>? Names { get; set; }
    public List<string>? Hashes { get; set; }
}

/// <summary>
/// An identity provider as the controller describes it.
/// </summary>
public class ProviderNameObject
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Type { get; set; }
}

/// <summary>
/// What sign-in sends: the provider's part, the device and the on-boarding state.
/// </summary>
public class LoginContract
{
    public string? ProviderName { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? SamlResponse { get; set; }
    public string? DeviceId { get; set; }
    public string? Hostname { get; set; }
    public string? Os { get; set; }
    public string? OsVersion { get; set; }
    public string? ClientVersion { get; set; }
    public string? OnBoardingCookie { get; set; }
    public OnBoardingOtp? Otp { get; set; }
    public string? Certificate { get; set; }
    public long? SignedAt { get; set; }
    public string? Signature { get; set; }
}

/// <summary>
/// Pairs an OTP with a State string for on-boarding.
/// </summary>
public class OnBoardingOtp
{
    public string? Otp { get; set; }
    public string? State { get; set; }
}

public class OtpInitializeRequestContract
{
    public string? UserPassword { get; set; }
    public string? ProviderId { get; set; }
}

public class OtpInitializationResponseContract
{
    public string? Type { get; set; }
    public string? Secret { get; set; }
    public string? Barcode { get; set; }
    public string? OtpAuthUrl { get; set; }
    public string? InputType { get; set; }
    public string? ResponseMessage { get; set; }
    public string? State { get; set; }
    /// <summary>
    /// Nullable, so a missing timeout stays distinct from 0.
    /// </summary>
    public int? Timeout { get; set; }
    public bool SendPassword { get; set; }
    public string? Challenge { get; set; }
    public bool IsRegistrationFlow { get; set; }
}

public class OtpContract
{
    public string? ClaimSuffix { get; set; }
    public string? Otp { get; set; }
    /// <summary>
    /// A Guid here, but a string in OtpInitializeRequestContract and EnterPasswordContract.
    /// </summary>
    public Guid ProviderId { get; set; }
}

public class RadiusOtpContract : OtpContract
{
    /// <summary>
    /// Adds a State string to the OTP answer and can be used wherever an OtpContract is expected.
    /// </summary>
    public string? State { get; set; }
}

public class EnterPasswordContract
{
    public string? ClaimSuffix { get; set; }
    public string? SamlResponse { get; set; }
    public string? IdToken { get; set; }
    public string? SignedData { get; set; }
    public string? Password { get; set; }
    public string? ProviderId { get; set; }
}

public class PublicKeyContract
{
    public string? PublicKey { get; set; }
}

/// <summary>
/// A certificate as Base64 of its PEM text.
/// </summary>
public class CertificateContract
{
    public string? Certificate { get; set; }
}
