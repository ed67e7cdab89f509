using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// A site's control channel through the VPN driver that carries its tunnel.
/// </summary>
public class VpnDriverControlChannelFactory(Func<IVpnDriverControlChannelCommunication> getDriver) : ITextMessageCommunicationFactory
{
    public ITextMessageCommunication Create(string siteId) => new VpnDriverControlChannel(getDriver(), siteId);
}
