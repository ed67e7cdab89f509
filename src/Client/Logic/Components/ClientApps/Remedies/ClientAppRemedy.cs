using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Remedies;

/// <summary>
/// What the user must do before an app opens: a remedy of the kinds a gateway pushes, with its
/// parameters in the same form. An inactive one is no longer asked for.
/// </summary>
public record ClientAppRemedy(
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("groupId")] string? GroupId,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("params")] RemedyContract Params);

public static class RemedyCreation
{
    /// <summary>
    /// The app's remedy as the gateway's would be; a kind the client does not know shows its message.
    /// </summary>
    public static IConsumable CreateConsumable(ClientAppRemedy remedy)
    {
        var p = remedy.Params;
        return remedy.Type switch
        {
            "otp-authentication" => new RemedyOtp(p.Message, new RemedyProperties(p.ClaimSuffix, p.ProviderId, p.DisplayName),
                p.ActionIdentifier, remedy.GroupId),
            "password-authentication" => new RemedyEnterPassword(p.Message, new RemedyProperties(p.ClaimSuffix, p.ProviderId, p.DisplayName),
                p.ActionIdentifier, remedy.GroupId),
            "reason" => new RemedyReason(p.Message, new RemedyProperties(p.ClaimSuffix, Guid.Empty, p.DisplayName), p.ActionIdentifier,
                remedy.GroupId),
            _ => new RemedyDisplayMessage(p.Message, p.ActionIdentifier, remedy.GroupId)
        };
    }
}
