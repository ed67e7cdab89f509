namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// A provider whose sign-in the user may have kept.
/// </summary>
public interface IRememberMe
{
    bool RememberMe { get; set; }
}
