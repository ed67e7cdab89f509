/*
 * Holds a message and a numeric code, which defaults to zero.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public class ErrorMessage
{
    public ErrorMessage(string message, int code = 0)
    {
        Message = message;
        Code = code;
    }

    public string Message { get; }
    public int Code { get; }

    public override string ToString()
    {
        // Returns the message, or an empty string when the message is null.
        if (!string.IsNullOrEmpty(Message))
            return Message;

        return "";
    }
}
