/*
 * Builds a fresh ControlChannelClient for one site's gateway on each request. A receiver for what
 * the gateway pushes is wrapped in an RPC service and joined to a communication made for the site.
 * The factory keeps a reference to the last client it made, and CleanUp drops it.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Makes the control channel client of one site's gateway over the site's text channel, with the
/// receiver of what the gateway pushes.
/// </summary>
public class ControlChannelFactory(int? apiVersion, string siteId, string gatewayName, string debugName,
    ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer, ISiteStatusProvider siteStatusProvider,
    ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler) : IControlChannelFactory
{
    private ControlChannelClient? _client;

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        // CleanUp only forgets the previous client; it is not disposed here.
        CleanUp();
        Log.Debug($"Control channel to '{gatewayName}' of site '{siteId}' (API {apiVersion?.ToString() ?? "default"}).");
        var receiver = new ControlChannelReceiver(siteId, debugName, remedyConsumer, tokenProvider, clientAppSource, logPackageHandler);
        // Each call asks the communication factory anew for siteId.
        _client = new ControlChannelClient(communicationFactory.Create(siteId), new ControlChannelClientRpcService(receiver), debugName);
        return _client;
    }

    public void CleanUp()
    {
        _client = null;
    }
}
