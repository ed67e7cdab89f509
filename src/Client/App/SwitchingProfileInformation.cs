/*
 * A profile-switching status together with the time it was recorded.
 */
namespace Shared.Client.App;

public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }
    public DateTimeOffset Timestamp { get; set; }
}
