using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Error bodies are read with the default options, so their snake_case names are given here.
/// 412 on sign-in: on-boarding needs a one-time password, or failed.
/// </summary>
public class OnBoardingRestErrorContract
{
    [JsonPropertyName("otp_required")] public bool OtpRequired { get; set; }
    [JsonPropertyName("otp_message")] public string? OtpMessage { get; set; }
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>
/// A See Other answer: where the user signs in first, e.g. the SAML identity provider's page.
/// </summary>
public class SeeOtherContract
{
    [JsonPropertyName("location")] public string? Location { get; set; }
}

public class AuthenticationErrorContract
{
    [JsonPropertyName("failure_type")] public string? FailureType { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

public class RestErrorContract
{
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>
/// 406: the API versions the controller accepts.
/// </summary>
public class NotAcceptableRestErrorContract
{
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("supported_versions")] public List<int> SupportedVersions { get; set; } = [];

    /// <summary>
    /// Null when the body is empty or not this contract.
    /// </summary>
    public static NotAcceptableRestErrorContract? FromBody(string? body)
    {
        try
        {
            return string.IsNullOrWhiteSpace(body) ? null : body.ToObject<NotAcceptableRestErrorContract>();
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
