using Shared.Client.Logic.Provider.Contracts;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Profiles a collective configures for its clients. While ControlledByAdmin is set, the user
/// cannot add that collective's profiles by link.
/// </summary>
public class ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }

    public bool Force { get; set; }

    public bool Silent { get; set; }

    public List<ProfileContract> Profiles { get; set; } = [];

    public override string ToString() =>
        $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}, Silent: {Silent}, Profiles: {Profiles.Count}";
}
