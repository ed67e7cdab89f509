using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Carries a message meant for the user.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message, int code = 0) : this(new ErrorMessage(message, code))
    {
    }

    public ErrorMessageException(ErrorMessage errorMessage) : base(errorMessage.Message)
    {
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// The controller's own words, when it gave any, follow the message.
    /// </summary>
    public ErrorMessageException(string message, string? serverMessage)
        : this(string.IsNullOrEmpty(serverMessage) ? message : $"{message} ({serverMessage})")
    {
    }

    public ErrorMessage ErrorMessage { get; }
}
