using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Which claim a remedy completes, and with which provider.
/// </summary>
public class RemedyProperties
{
    public RemedyProperties()
    {
    }

    public RemedyProperties(string? claimSuffix, Guid providerId, string? name)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        Name = name;
    }

    public string? ClaimSuffix { get; init; }
    public Guid ProviderId { get; init; }

    /// <summary>
    /// What the user is told the remedy is for.
    /// </summary>
    public string? Name { get; init; }
}

/// <summary>
/// What a gateway asks the user to do for access: its message, the action it answers and the group
/// of alternatives it belongs to.
/// </summary>
public abstract record Remedy(string? Message, string? ActionIdentifier, string? GroupId) : IConsumable;

public record RemedyDisplayMessage(string? Message, string? ActionIdentifier, string? GroupId = null)
    : Remedy(Message, ActionIdentifier, GroupId);

public record RemedyOtp(string? Message, RemedyProperties Properties, string? ActionIdentifier, string? GroupId = null)
    : Remedy(Message, ActionIdentifier, GroupId);

public record RemedyEnterPassword(string? Message, RemedyProperties Properties, string? ActionIdentifier, string? GroupId = null)
    : Remedy(Message, ActionIdentifier, GroupId);

public record RemedyReason(string? Message, RemedyProperties Properties, string? ActionIdentifier, string? GroupId = null)
    : Remedy(Message, ActionIdentifier, GroupId);

/// <summary>
/// Shared by the remedies of one control channel.
/// </summary>
public class ConsumableProperties
{
    public DateTimeOffset Created { get; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Set for an app's remedies: the app's name, shown over the whole window, and dismissible.
    /// </summary>
    public bool ShowFullscreen { get; init; }
    public string? DisplayName { get; init; }
    public bool Dismissible { get; init; }
}

public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; init; } = new();
    public string? Otp { get; set; }
    public string? State { get; init; }
    public int Timeout { get; init; }
    public bool Push { get; init; }
    public bool FIDO2 { get; init; }
    public bool SendPassword { get; init; }

    public override string ToString() => $"Claim: {RemedyProperties.ClaimSuffix}, Push: {Push}, FIDO2: {FIDO2}, RADIUS: {State != null}";
}

public class EnterPasswordInfo
{
    public RemedyProperties? RemedyProperties { get; init; }
    public string? SamlToken { get; init; }
    public string? IdToken { get; init; }
    public string? SignedData { get; init; }
    public string? Password { get; init; }

    public override string ToString() => $"Claim: {RemedyProperties?.ClaimSuffix}";
}
