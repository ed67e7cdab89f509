namespace Shared.Client.Resources;

/// <summary>
/// The texts a kind of sign-in shows.
/// </summary>
public class AuthenticationDisplayMessages
{
    public static readonly AuthenticationDisplayMessages Credentials = new() { AuthenticationFailed = DisplayMessages.InvalidPassword };

    public string AuthenticationFailed { get; init; } = DisplayMessages.LoginFailed;
}
