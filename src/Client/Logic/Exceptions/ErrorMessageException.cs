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

    public ErrorMessage ErrorMessage { get; }
}
