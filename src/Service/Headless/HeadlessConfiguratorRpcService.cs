using Shared.Service.Configurator;

namespace Shared.Service.Headless;

/// <summary>
/// The configurator methods of one connection; logout signs the session out and keeps the
/// credentials.
/// </summary>
public class HeadlessConfiguratorRpcService(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
    : ConfiguratorJsonRpcService(configureParser, serviceUiHandler)
{
    protected override void Logout()
    {
        serviceUiHandler.Logout();
    }
}
