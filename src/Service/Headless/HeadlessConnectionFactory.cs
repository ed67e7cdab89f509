using Shared.Base.Stream.Interfaces;
using Shared.Service.Configurator;
using Shared.Utility.Rpc;
using StreamJsonRpc;

namespace Shared.Service.Headless;

/// <summary>
/// Gives each configurator connection its JSON-RPC target.
/// </summary>
public class HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
{
    /// <summary>
    /// logout is declared protected, so non-public methods are allowed as targets.
    /// </summary>
    public JsonRpc CreateConnection(ICommunication communication)
    {
        return CommunicationStream.Attach(communication,
            new HeadlessConfiguratorRpcService(configureParser, serviceUiHandler),
            new JsonRpcTargetOptions { AllowNonPublicInvocation = true });
    }
}
