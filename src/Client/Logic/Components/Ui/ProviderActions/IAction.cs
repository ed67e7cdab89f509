namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// An action pending for the user or the UI.
    /// </summary>
    public interface IAction
    {
    }

    public interface IUserAction : IAction
    {
    }
}
