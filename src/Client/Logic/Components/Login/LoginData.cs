/*
 * Shared by every handler of one sign-in. The on-boarding seed and message are read by the
 * on-boarding handler, which replaces the seed when a RADIUS challenge starts over.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// One sign-in: where, with which provider, and what it left for the user.
/// </summary>
public class LoginData
{
    public required ControllerUrl ControllerUrl { get; set; }

    public required IdentityProvider IdentityProvider { get; set; }

    public List<IConsumable> Consumables { get; } = [];

    public Toggle? ForceKeepMeSignedIn { get; set; }

    public bool UseStoredCredentials { get; set; }

    /// <summary>
    /// A FIDO2 seed makes the on-boarding handler sign with the security key.
    /// </summary>
    public IOtpSeed? OnBoardingOtpSeed { get; set; }

    public string? OnBoardingOtpMessage { get; set; }

    public string? OnBoardingUsername { get; set; }
}
