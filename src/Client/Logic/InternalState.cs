/*
 * Base for states owned by a logic object. DoTransitionAsync asks this state whether the new one
 * is allowed, then has the logic discard this state and prepare the new one, and returns false on
 * refusal.
 */
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Base.Primitives;

namespace Shared.Client.Logic;

public abstract class InternalState<T> : IInternalState where T : IStateLogic
{
    protected readonly T Logic;

    internal InternalState(T logic)
    {
        Logic = logic;
    }

    public abstract Task ProcessAsync(Time currentTime);
    protected abstract bool IsValidTransition(IInternalState newState);

    public async Task<bool> DoTransitionAsync(IInternalState newState)
    {
        if (!IsValidTransition(newState))
            return false;

        await Logic.DiscardStateAsync(this).ConfigureAwait(false);
        await Logic.PrepareStateAsync(newState);
        return true;
    }
}
