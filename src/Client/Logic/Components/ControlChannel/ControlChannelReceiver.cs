/*
 * Carries out the control-channel events for one site, identified by _siteId. Gateway, telemetry
 * and app updates first look up that site's entitlement token from the token provider and do
 * nothing when it is missing. Remedy actions all go to one remedy consumer with a shared property
 * object. Token and session events become UpdateTokenId calls. A log request collects logs on a
 * background task and hands the result back through the token provider.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelReceiver : IControlChannelRemedyEvents
{
	private readonly string _siteId;
	private readonly string _debugName;
	/// <summary>
	/// One instance is created per receiver and passed to every ConsumeAsync call, so all remedy
	/// actions for this site share it.
	/// </summary>
	private readonly ConsumableProperties _remedyProps;
	private readonly IRemedyConsumer _remedyConsumer;
	private readonly ITokenProvider _tokenProvider;
	private readonly ClientAppSource _clientAppSource;
	private readonly LogPackageHandler _logPackageHandler;

	public ControlChannelReceiver(string siteId, string debugName, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
	{
		_siteId = siteId;
		_debugName = debugName;
		_remedyConsumer = remedyConsumer;
		_tokenProvider = tokenProvider;
		_clientAppSource = clientAppSource;
		_logPackageHandler = logPackageHandler;
		_remedyProps = new ConsumableProperties();
	}

	public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
	{
		Log.Info($"Gateway config relay is received by '{_debugName}'. {gatewayConfigRelay}");

		var entitlement = _tokenProvider.GetEntitlementToken(_siteId);
		if (entitlement == null)
		{
			Log.Warn(_debugName.CreateCallerLog($"Could not find entitlement for site with id '{_siteId}'"));
			return;
		}

		// The token's gateway list is changed in place instead of replaced, so code holding the
		// same list sees the new gateways.
		var gateways = entitlement.SiteInfo.Gateways;
		if (gateways == null || gateways.Count <= 0)
		{
			Log.Warn(_debugName.CreateCallerLog($"No gateways found for site with id '{_siteId}'. Cannot process gateway config relay."));
			return;
		}

		// The relay does not carry a VPN protocol, so every new gateway takes the first existing
		// gateway's protocol. That is why an empty list is rejected above. If a relay has zero
		// gateways, the list ends up empty and later relays return early at the count check.
		var vpnProtocol = gateways.First().VpnProtocol;
		var updates = gatewayConfigRelay.Gateways;
		gateways.Clear();
		gateways.AddRange(updates.Select(gateway => new GatewayInfo
		{
			Host = gateway.Hostname,
			Name = gateway.Name,
			VpnProtocol = vpnProtocol,
			Weight = gateway.Weight
		}));
		// Runs only after the list is rebuilt, so the provider sees the new gateways when
		// notified.
		_tokenProvider.GatewaysUpdated();
	}

	public void HandleOtelConfig(OtelCollectorEndpoint endpoint)
	{
		Log.Info($"Otel config relay is received by '{_debugName}'.");
		Log.Debug($"Endpoint IP: {endpoint}");

		if (!endpoint.IsValid)
		{
			Log.Warn(_debugName.CreateCallerLog($"Received an invalid otel collector endpoint: {endpoint}"));
			return;
		}

		var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
		if (entitlementToken == null)
		{
			Log.Warn(_debugName.CreateCallerLog($"Could not find entitlement for site with id '{_siteId}'"));
			return;
		}

		// The result of IsUpdated only decides which log line is written here. No other state is
		// changed in this method.
		if (!entitlementToken.SiteInfo.OtelCollector.IsUpdated(endpoint))
		{
			Log.Debug($"Otel collector endpoint for site with id '{_siteId}' is unchanged. Nothing more to do.");
			return;
		}

		Log.Info($"Otel collector endpoint for site with id '{_siteId}' is updated.");
		Log.Debug($"Endpoint IP: {endpoint}");
	}

	public async Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage)
	{
		Log.Info($"Display Message remedy action is received by '{_debugName}'. {displayMessage}");
		await _remedyConsumer.ConsumeAsync(displayMessage, _remedyProps);
	}

	public async Task HandleOtpAsync(RemedyOtp otp)
	{
		Log.Info($"OTP remedy action is received by '{_debugName}'. {otp}");
		await _remedyConsumer.ConsumeAsync(otp, _remedyProps);
	}

	public async Task HandleReasonAsync(RemedyReason reason)
	{
		Log.Info($"Reason remedy action is received by '{_debugName}'. {reason}");
		await _remedyConsumer.ConsumeAsync(reason, _remedyProps);
	}

	public async Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
	{
		Log.Info($"Password remedy action is received by '{_debugName}'. {enterPassword}");
		await _remedyConsumer.ConsumeAsync(enterPassword, _remedyProps);
	}

	public void HandleTokenRevocation(TokenRevocation tokenRevocation)
	{
		Log.Info($"Token revocation for [{tokenRevocation.TokenId ?? "null"}] is received by '{_debugName}'. Will update the token.");
		_tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
	}

	public void HandleTokenRenewal(TokenRenewal tokenRenewal)
	{
		Log.Info($"Token renewal for [{tokenRenewal.TokenId ?? "null"}] is received by '{_debugName}'. Will update the token.");
		_tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
	}

	/// <summary>
	/// The request's reason is only passed in. The token id comes from the current claims token and
	/// is null when there is none. A time left of 0 is passed to UpdateTokenId.
	/// </summary>
	public void HandleSessionRemoved(SessionRemoved reason)
	{
		var tokenId = _tokenProvider.ClaimsToken?.Info.TokenId;
		Log.Info($"Session removed for [{tokenId}] is received by '{_debugName}'. Will update the token if not logging out.");
		_tokenProvider.UpdateTokenId(tokenId, 0);
	}

	public void HandleAppUpdate(AppsContract appsContract)
	{
		var entitlement = _tokenProvider.GetEntitlementToken(_siteId);
		if (entitlement == null)
		{
			Log.Warn(_debugName.CreateCallerLog($"Could not find entitlement for site with id '{_siteId}'"));
			return;
		}
		var siteInfo = entitlement.SiteInfo;
		// The parsed set replaces the whole ClientApps value, not merging with it, with the apps
		// grouped under the entitlement's site name.
		_clientAppSource.ClientApps = ClientAppParser.ParseSiteApps(siteInfo.Name, appsContract);
	}

	/// <summary>
	/// Returns as soon as the task is queued, so the RPC call does not wait for collection. Once
	/// saving finishes, the caller name, id, hostname and saved file path are handed over together
	/// by assigning the tuple to SendLogs. Failures are only logged, and the server gets no error.
	/// </summary>
	public void HandleSendLogs(string id, string hostname)
	{
		Log.Info($"Sends logs received by '{_debugName}'.");
		_ = Task.Run(async () =>
		{
			try
			{
				var filePath = await _logPackageHandler.SaveLogsAsync().ConfigureAwait(false);
				_tokenProvider.SendLogs = (_debugName, id, hostname, filePath);
			}
			catch (Exception e)
			{
				Log.Error("Failed to collect logs. " + e);
			}
		});
	}
}
