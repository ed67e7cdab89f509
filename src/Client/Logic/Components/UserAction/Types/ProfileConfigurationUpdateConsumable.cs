using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Asks the user to apply a profile configuration that a collective sent.
/// </summary>
public class ProfileConfigurationUpdateConsumable : IConsumable
{
    public ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration)
    {
        ApplyProfileConfiguration = applyProfileConfiguration;
    }

    public Func<Task> ApplyProfileConfiguration { get; }
}
