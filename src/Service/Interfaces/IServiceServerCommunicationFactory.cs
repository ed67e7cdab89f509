using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>
/// Makes the server that configurator tools connect to.
/// </summary>
public interface IServiceServerCommunicationFactory
{
    ICommunicationServer CreateCommunicationServer(string? workingDirectory);
}
