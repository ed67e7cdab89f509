namespace Shared.Client.App;

/// <summary>
/// Default leaves the user's own choice untouched.
/// </summary>
public enum Toggle
{
    Default,
    Enabled,
    Disabled,
    Show
}

public enum ShowOrHide
{
    Default,
    Show,
    Hide
}

public enum AttentionLevelSetting
{
    Default,
    Low,
    High
}

public enum ProfileSwitching
{
    Switching,
    Done
}

public class TimeoutSettings
{
    /// <summary>
    /// Seconds a session may show Connecting before it counts as connected.
    /// </summary>
    public int ConnectingStatusTimeout { get; set; } = 30;
}
