/*
 * Builds per-gateway logic objects from the current authorization data. CreateGatewayLogic finds
 * the entitlement token whose site name equals siteId and confirms that the named gateway is
 * listed. It then wires a control channel factory and two retry timers into a new GatewayLogic.
 * GetNumberOfGateways reads the same token to count the site's gateways.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory : IGatewayLogicFactory
{
	private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
	private readonly ITokenProvider _tokenProvider;
	private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
	private readonly ISiteStatusProvider _siteStatusProvider;
	private readonly IRemedyConsumer _remedyConsumer;
	private readonly LogPackageHandler _logPackageHandler;

	public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory, ITokenProvider tokenProvider,
		IDeviceClaimsTokenConsumer deviceTokenConsumer, ISiteStatusProvider siteStatusProvider,
		IRemedyConsumer remedyConsumer, LogPackageHandler logPackageHandler)
	{
		_vpnCommunicationFactory = vpnCommunicationFactory;
		_tokenProvider = tokenProvider;
		_deviceTokenConsumer = deviceTokenConsumer;
		_siteStatusProvider = siteStatusProvider;
		_remedyConsumer = remedyConsumer;
		_logPackageHandler = logPackageHandler;
	}

	/// <summary>
	/// Returns null when there is no authorization data, no token for the site, or no listed
	/// gateway with that name; List.Find takes the first match each time.
	/// </summary>
	public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
	{
		var authorization = _tokenProvider.AuthorizationData;
		var entitlementToken = authorization?.Tokens.Find(token => token.SiteInfo.Name == siteId);
		if (entitlementToken?.SiteInfo.Gateways?.Find(gateway => gateway.Name == gatewayName) == null)
		{
			return null;
		}
		// entitlementToken cannot be null here because the check above would have returned; the
		// site's ApiVersion goes to the control channel factory.
		var controlChannelFactory = new ControlChannel.Factory.ControlChannelFactory(entitlementToken?.SiteInfo.ApiVersion, siteId, gatewayName, debugName,
			_vpnCommunicationFactory, _remedyConsumer, _siteStatusProvider, _tokenProvider, clientAppSource,
			_logPackageHandler);

		// Each call creates fresh timers, so no two GatewayLogic objects share retry state.
		var reconnectRetryTimer = new RetryTimerIncreasing(1, 30);
		var unreachableSiteTimer = new RetryTimerIncreasing(3, 10);
		Log.Info(LogExtensions.CreateCallerLog(debugName, "Connected to '" + gatewayName + "'"));

		return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, _tokenProvider, _deviceTokenConsumer,
			reconnectRetryTimer, unreachableSiteTimer);
	}

	public int GetNumberOfGateways(string siteId)
	{
		var authorization = _tokenProvider.AuthorizationData;
		var token = authorization?.Tokens.Find(token => token.SiteInfo.Name == siteId);
		// Example: missing authorization, no matching site or a null gateway list all give 0.
		return token?.SiteInfo.Gateways?.Count ?? 0;
	}
}
