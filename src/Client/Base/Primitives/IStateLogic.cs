using Shared.Base.Types;

namespace Shared.Client.Base.Primitives;

/// <summary>
/// A logic driven by InternalState states, told when a state is left and entered.
/// </summary>
public interface IStateLogic
{
    Task PrepareStateAsync(IInternalState internalState);
    Task DiscardStateAsync(IInternalState internalState);
}

public interface IInternalState
{
    Task ProcessAsync(Time currentTime);
    Task<bool> DoTransitionAsync(IInternalState newState);
}
