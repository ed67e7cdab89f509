using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile as a collective configures it, before its identity provider is resolved.
/// </summary>
public class ProfileConfiguration
{
    public string? Name { get; init; }

    public ControllerUrl? ControllerUrl { get; init; }

    public string? IdentityProviderName { get; init; }

    public string? CaFingerprint { get; init; }

    public string? Grouping { get; init; }

    public string ToLogString() => $"profile configuration '{Name}' ({ControllerUrl}, {IdentityProviderName})";
}
