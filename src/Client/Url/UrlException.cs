/*
 * Carries a technical message together with a separate error text meant for the user.
 */
namespace Shared.Client.Url;

public class UrlException : Exception
{
    public UrlException(string message, string userFriendlyError) : base(message)
    {
        UserFriendlyError = userFriendlyError;
    }

    public string UserFriendlyError { get; }
}
