namespace Shared.Base.Exceptions;

/// <summary>
/// The gateway could not take the claims token with this id.
/// </summary>
public class ClaimsTokenInvalidException(string? tokenId, string message) : Exception(message)
{
    public string? TokenId { get; } = tokenId;
}

/// <summary>
/// The gateway wants a newer claims token than the one with this id.
/// </summary>
public class NewClaimsTokenRequiredException(string? tokenId, string message) : Exception(message)
{
    public string? TokenId { get; } = tokenId;
}

/// <summary>
/// The gateway wants a newer entitlement token than the one with this id.
/// </summary>
public class NewEntitlementTokenRequiredException(string? tokenId, string message) : Exception(message)
{
    public string? TokenId { get; } = tokenId;
}

/// <summary>
/// The gateway no longer knows the session.
/// </summary>
public class SessionNotFoundException(string message) : Exception(message);

/// <summary>
/// The gateway refused the device's claims.
/// </summary>
public class InvalidDeviceClaimsException(string message) : Exception(message);
