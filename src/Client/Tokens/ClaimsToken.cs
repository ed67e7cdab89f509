namespace Shared.Client.Tokens;

/// <summary>
/// The controller's claims token as sent, with what its payload says.
/// </summary>
public class ClaimsToken
{
    public ClaimsToken(string token, ClaimsTokenInfo info)
    {
        Token = token;
        Info = info;
    }

    public string Token { get; }

    public ClaimsTokenInfo Info { get; }
}

public class ClaimsTokenInfo
{
    public string? Username { get; init; }
    public string? DistinguishedName { get; init; }
    public string? TokenId { get; init; }
    public DateTime? ExpirationTime { get; init; }

    public override string ToString() => $"Username: {Username}, Distinguished name: {DistinguishedName}, Id: {TokenId}, Expires: {ExpirationTime:u}";
}

/// <summary>
/// What the device says of itself, sent unsigned beside the claims token.
/// </summary>
public class DeviceClaimsToken
{
    public DeviceClaimsToken(IReadOnlyDictionary<string, object?> claims)
    {
        Claims = claims;
    }

    public IReadOnlyDictionary<string, object?> Claims { get; }

    public override string ToString() => string.Join(", ", Claims.Select(claim => $"{claim.Key}={claim.Value}"));
}
