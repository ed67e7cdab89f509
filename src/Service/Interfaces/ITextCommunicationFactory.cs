using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>
/// Makes the connection to a local process that speaks newline-delimited JSON-RPC.
/// </summary>
public interface ITextCommunicationFactory
{
    ICommunication Create();
}
