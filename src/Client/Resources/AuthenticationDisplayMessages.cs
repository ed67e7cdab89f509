namespace Shared.Client.Resources;

/// <summary>
/// The texts a kind of sign-in shows.
/// </summary>
public class AuthenticationDisplayMessages
{
    public string AuthenticationFailed { get; init; } = DisplayMessages.InvalidPassword;
}
