using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Holds a control channel request's answer until it is collected.
/// </summary>
public interface IControlChannelRequestHandler
{
    Action<AsyncRequestResult<bool>, string> CreateRequest();
    bool GetResult();
    bool ResultCollected();
}
