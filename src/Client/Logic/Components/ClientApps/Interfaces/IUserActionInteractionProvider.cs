using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

/// <summary>
/// Shows an app's remedies as user actions; the listener hears when they are answered.
/// </summary>
public interface IUserActionInteractionProvider
{
    void TryRemoveExisting();
    Task CreateUserInteractionAsync(IConsumable consumable, IUserActionEndListener listener, ConsumableProperties properties);
    Task CreateMultipleUserInteractionsAsync(List<IConsumable> consumables, IUserActionEndListener listener, ConsumableProperties properties);
}

public interface IUserActionEndListener
{
    void UserActionFinished();
}
