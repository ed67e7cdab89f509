namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something for the user that the user-action logic turns into an action.
/// </summary>
public interface IConsumable
{
}
