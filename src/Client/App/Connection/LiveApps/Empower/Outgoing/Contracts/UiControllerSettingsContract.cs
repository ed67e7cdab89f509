/*
 * Copies the controller-defined client settings one to one into the contract the UI reads, with no
 * conversion of any value.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The UI's view of the controller-defined client settings.
/// </summary>
public class UiControllerSettingsContract
{
    public ShowOrHide ListEntitlements { get; set; }
    public AttentionLevelSetting AttentionLevel { get; set; }
    public Toggle AutoStart { get; set; }
    public ShowOrHide ShowAddAndRemoveProfiles { get; set; }
    public Toggle SamlAutoSignIn { get; set; }
    public Toggle KeepMeSignedIn { get; set; }
    public ShowOrHide Quit { get; set; }
    public ShowOrHide SignOut { get; set; }
    public ShowOrHide SuspendAndResume { get; set; }
    public ShowOrHide NewUserOnboarding { get; set; }

    /// <summary>
    /// A null input gives null, not an object full of Default values. This lets a caller tell
    /// settings that are absent from settings left at Default.
    /// </summary>
    public static UiControllerSettingsContract? FromControllerSettings(ControllerDefinedClientSettings? settings)
    {
        if (settings == null)
        {
            return null;
        }

        // Each of the ten properties takes the same-named setting unchanged, so a new setting
        // needs a line here as well as a property above.
        return new UiControllerSettingsContract
        {
            ListEntitlements = settings.ListEntitlements,
            AttentionLevel = settings.AttentionLevel,
            AutoStart = settings.AutoStart,
            ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles,
            SamlAutoSignIn = settings.SamlAutoSignIn,
            KeepMeSignedIn = settings.KeepMeSignedIn,
            Quit = settings.Quit,
            SignOut = settings.SignOut,
            SuspendAndResume = settings.SuspendAndResume,
            NewUserOnboarding = settings.NewUserOnboarding
        };
    }
}
