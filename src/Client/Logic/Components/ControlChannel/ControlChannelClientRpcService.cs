/*
 * Exposes JSON-RPC methods that the control channel server calls on the client, and forwards each
 * one to an IControlChannelRemedyEvents receiver. Most methods take the whole params object as one
 * JsonNode, turn it into a typed contract through ConvertToContract, log it, and pass a domain
 * object built from the contract to the matching receiver handler. Remedy requests come either
 * singly or batched in a one-of group that carries a group id. Failures that the server should see
 * are raised as LocalRpcException with an error code, which StreamJsonRpc returns to the caller as
 * an error response.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
{
	/// <summary>
	/// Only this receiver gets the calls. The service keeps no state of its own, so calls can be
	/// handled in any order.
	/// </summary>
	private readonly IControlChannelRemedyEvents _receiver = receiver;

	/// <summary>
	/// UseSingleObjectParameterDeserialization makes StreamJsonRpc bind the whole params object to
	/// the one JsonNode parameter instead of matching its members to method arguments by name.
	/// </summary>
	[JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
	public void GatewayConfigRelay(JsonNode node)
	{
		var contract = ConvertToContract<GatewayConfigRelayContract>(node);
		Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");
		_receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
	}

	[JsonRpcMethod("otel-config", UseSingleObjectParameterDeserialization = true)]
	public void OtelConfig(JsonNode node)
	{
		var contract = ConvertToContract<OtelConfigContract>(node);
		Log.Debug($"Received otel config relay for collector ipv4 '{contract.CollectorIpv4}', ipv6 '{contract.CollectorIpv6}', port {contract.CollectorPort}");
		_receiver.HandleOtelConfig(new OtelCollectorEndpoint(contract));
	}

	[JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
	public async Task RemedyActionsOneOfAsync(JsonNode node)
	{
		var contract = ConvertToContract<OneOfContract>(node);
		// Actions may be null here, so the count is logged as empty rather than throwing.
		Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions?.Count}");

		// A null action list is treated as empty. Actions are handled one at a time in list order,
		// and each handler is awaited before the next starts. An action whose Type matches none of
		// the cases is skipped without any log or error.
		foreach (var action in contract.Actions ?? [])
		{
			switch (action.Type)
			{
				case "display-message":
					await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, contract.GroupId));
					break;
				// In a group, the name shown to the user is the group's DisplayName. The
				// single-request methods below choose between Name and DisplayName through
				// ParseRemedyName.
				case "otp-authentication":
					await _receiver.HandleOtpAsync(new RemedyOtp(action.Message,
							new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName),
							action.ActionIdentifier, contract.GroupId));
					break;
				case "password-authentication":
					await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(action.Message,
							new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName),
							action.ActionIdentifier, contract.GroupId));
					break;
				case "reason":
					await _receiver.HandleReasonAsync(new RemedyReason(action.Message,
							new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName),
							action.ActionIdentifier, contract.GroupId));
					break;
			}
		}
	}

	[JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
	public async Task DisplayMessageAsync(JsonNode node)
	{
		var contract = ConvertToContract<DisplayMessageContract>(node);
		Log.Debug("Display Message '" + contract.Message + "'");
		// With no group id, unlike the one-of path, this message is not tied to a group.
		await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier));
	}
	[JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
	public async Task OtpAuthenticationAsync(JsonNode node)
	{
		var contract = ConvertToContract<RemedyContract>(node);
		Log.Debug("On Otp '" + contract.ProviderId + "'");
		await _receiver.HandleOtpAsync(new RemedyOtp(contract.Message,
			new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)),
			contract.ActionIdentifier));
	}

	[JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
	public async Task PasswordAuthenticationAsync(JsonNode node)
	{
		var contract = ConvertToContract<RemedyContract>(node);
		Log.Debug("On EnterPassword '" + contract.Message + "'");
		await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(contract.Message,
			new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)),
			contract.ActionIdentifier));
	}

	[JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
	public async Task ReasonAsync(JsonNode node)
	{
		var contract = ConvertToContract<RemedyContract>(node);
		Log.Debug("On Reason '" + contract.Message + "'");
		await _receiver.HandleReasonAsync(new RemedyReason(contract.Message,
			new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)),
			contract.ActionIdentifier));
	}

	[JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
	public void TokenRenewalNotification(JsonNode node)
	{
		var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
		Log.Debug("On Token renewal notification '" + contract.Id + "'");
		_receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
	}

	[JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
	public void TokenRevocation(JsonNode node)
	{
		var contract = ConvertToContract<TokenRevocationContract>(node);
		Log.Debug("On Token revocation notification '" + contract.Id + "'");
		_receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
	}

	[JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
	public void SessionRemoved(JsonNode node)
	{
		var contract = ConvertToContract<SessionRemovedContract>(node);
		Log.Debug("On Session removed notification '" + contract.Reason + "'");
		_receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
	}

	/// <summary>
	/// Without single-object binding, the params are bound straight to the dictionary of apps by
	/// StreamJsonRpc and not read through ConvertToContract.
	/// </summary>
	[JsonRpcMethod("app-update")]
	public void AppUpdate(Dictionary<string, AppContract> apps)
	{
		// The check skips serializing the whole app dictionary to JSON when debug logging is off.
		if (Log.IsDebugEnabled)
		{
			Log.Debug("On Apps Update notification '" + apps.ToJson() + "'");
		}

		_receiver.HandleAppUpdate(new AppsContract { Apps = apps });
	}

	[JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
	public void SendLogs(JsonNode node)
	{
		if (Log.IsDebugEnabled)
		{
			Log.Debug("On Send Logs notification '" + node.ToJson() + "'");
		}
		var contract = ConvertToContract<SendLogsContract>(node);
		// A missing Id or Hostname only logs a warning and returns normally, so the server gets no
		// error for that request.
		if (contract.Id == null || contract.Hostname == null)
		{
			Log.Warn($"Send Logs notification missing Id or Hostname; skipping. Id: '{contract.Id ?? "null"}', Hostname: '{contract.Hostname ?? "null"}'");
			return;
		}
		
		// Only exceptions thrown synchronously by HandleSendLogs reach these handlers.
		// ControlChannelReceiver starts the collection on a background task and catches failures
		// there, so those never surface to the server.
		try
		{
			_receiver.HandleSendLogs(contract.Id, contract.Hostname);
		}
		catch (NotImplementedException)
		{
			throw new LocalRpcException("Log collection is not supported on this Client.") { ErrorCode = (int)LogGatheringErrorCodes.LogGatheringNotSupportedOnClient };
		}
		catch (Exception e)
		{
			Log.Error("Failed to collect logs. " + e);
			throw new LocalRpcException("Failed to collect logs. " + e.Message) { ErrorCode = (int)LogGatheringErrorCodes.GenericErrorOnClient };
		}
	}

	/// <summary>
	/// Prefers Name and falls back to DisplayName when Name is null or empty. For example, Name ""
	/// and DisplayName "Office" give "Office".
	/// </summary>
	private static string ParseRemedyName(RemedyContract contract)
	{
		return string.IsNullOrEmpty(contract.Name) ? contract.DisplayName : contract.Name;
	}

	/// <summary>
	/// JsonNode.Deserialize returns null for a JSON null payload. Throwing LocalRpcException here
	/// sends the server an InvalidRequest error rather than letting a null contract reach the
	/// handlers.
	/// </summary>
	private static T ConvertToContract<T>(JsonNode node)
	{
		var contract = node.Deserialize<T>();
		if (contract != null)
		{
			return contract;
		}

		Log.Warn("Failed to convert control channel contract.");
		throw new LocalRpcException("Invalid request") { ErrorCode = (int)RequestErrors.InvalidRequest };
	}

}
