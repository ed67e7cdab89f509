namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A connection failure meant for the user.
/// </summary>
public class IOErrorMessageException(string message) : ErrorMessageException(message);

public class ApiVersionIncompatibleException(string message, Exception innerException) : Exception(message, innerException);

public class CollectiveFailoverPendingException() : Exception("A collective failover is pending.");

public class NoEntitlementException() : Exception("No entitlement token was granted.");

public class InvalidClaimsTokenException(string message) : Exception(message);

/// <summary>
/// The controller asks for a one-time password before the device is on-boarded.
/// </summary>
public class OnBoardingOtpException() : Exception("A one-time password is needed for on-boarding.")
{
    public string? OtpMessage { get; set; }

    public string? Username { get; set; }
}
