/*
 * Picks the first pending action that is a LoginAction or one of its subclasses, or null when none
 * is.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class ActionExtensions
{
    public static LoginAction? FindFirstLoginAction(this IEnumerable<IAction> actions) => actions.OfType<LoginAction>().FirstOrDefault();
}
