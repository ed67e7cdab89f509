using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// A shortcut could not be opened on this device.
/// </summary>
public class UnsupportedShortcutConsumable(string source) : IConsumable
{
    public string Source { get; } = source;
}
