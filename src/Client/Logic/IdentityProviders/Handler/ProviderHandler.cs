namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// The provider a session renews its sign-in with, and whether that asks the user.
/// </summary>
public class ProviderHandler(IdentityProvider identityProvider, bool interactive)
{
    public IdentityProvider IdentityProvider { get; } = identityProvider;

    public bool Interactive { get; } = interactive;
}
