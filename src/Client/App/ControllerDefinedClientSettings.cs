/*
 * A settings object that pairs each client feature with a ShowOrHide, Toggle or attention-level
 * value. Every property is init-only except NewUserOnboarding, which can be set after
 * construction. ToString lists each property as "Name: value", joined by ", " and with no
 * separator after the last one, for example "ListEntitlements: X, …, NewUserOnboarding: Y".
 */
namespace Shared.Client.App;

public class ControllerDefinedClientSettings
{
    public ShowOrHide ListEntitlements { get; init; }

    public AttentionLevelSetting AttentionLevel { get; init; }

    public Toggle AutoStart { get; init; }

    public ShowOrHide ShowAddAndRemoveProfiles { get; init; }

    public Toggle SamlAutoSignIn { get; init; }

    public Toggle KeepMeSignedIn { get; init; }

    public ShowOrHide Quit { get; init; }

    public ShowOrHide SignOut { get; init; }

    public ShowOrHide SuspendAndResume { get; init; }
    public ShowOrHide NewUserOnboarding { get; set; }

    public override string ToString()
    {
        const string Separator = ", ";
        return
            $"{nameof(ListEntitlements)}: {ListEntitlements}{Separator}" +
            $"{nameof(AttentionLevel)}: {AttentionLevel}{Separator}" +
            $"{nameof(AutoStart)}: {AutoStart}{Separator}" +
            $"{nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}{Separator}" +
            $"{nameof(SamlAutoSignIn)}: {SamlAutoSignIn}{Separator}" +
            $"{nameof(KeepMeSignedIn)}: {KeepMeSignedIn}{Separator}" +
            $"{nameof(Quit)}: {Quit}{Separator}" +
            $"{nameof(SignOut)}: {SignOut}{Separator}" +
            $"{nameof(SuspendAndResume)}: {SuspendAndResume}{Separator}" +
            $"{nameof(NewUserOnboarding)}: {NewUserOnboarding}";
    }
}
