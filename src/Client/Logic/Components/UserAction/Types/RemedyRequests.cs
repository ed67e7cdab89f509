namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Which claim a remedy completes, and with which provider.
/// </summary>
public class RemedyProperties
{
    public string? ClaimSuffix { get; init; }
    public Guid ProviderId { get; init; }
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
