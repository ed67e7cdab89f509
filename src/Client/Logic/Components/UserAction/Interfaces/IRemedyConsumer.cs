using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Takes the remedies gateways ask the user for.
/// </summary>
public interface IRemedyConsumer
{
    Task ConsumeAsync(Remedy remedy, ConsumableProperties properties);
}
