using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The controller refused the client's API version (406).
/// </summary>
public class ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract? error)
    : ApiVersionIncompatibleException(message, innerException)
{
    public NotAcceptableRestErrorContract? Error { get; } = error;
}

/// <summary>
/// The first factor expired during on-boarding; sign-in starts again.
/// </summary>
public class OnBoardingLoginException() : Exception("The sign-in expired during on-boarding.");

/// <summary>
/// A RADIUS challenge must be asked for again.
/// </summary>
public class RadiusReinitializeException(HttpException innerException, string? serverMessage)
    : Exception(serverMessage ?? innerException.Message, innerException);
