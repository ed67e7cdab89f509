/*
 * Two contracts around a gateway's control channel. The client side starts login and token updates
 * and reports unreachable sites. The events side has a handler for each kind of message the
 * gateway pushes. Remedy handlers return tasks, while configuration, token, session, app and log
 * handlers return void.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// The client's side of a gateway's control channel. Each request answers through its handler.
/// </summary>
public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }
    /// <summary>
    /// Login takes all three tokens; BeginUpdateTokens accepts null for any it does not send.
    /// </summary>
    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);
    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken);
    void BeginSendUnreachableSites(List<SiteIdentifier> unreachableSites);
}

/// <summary>
/// What the gateway tells the client, by kind.
/// </summary>
public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);
    void HandleOtelConfig(OtelCollectorEndpoint endpoint);
    Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage);
    Task HandleOtpAsync(RemedyOtp otp);
    Task HandleReasonAsync(RemedyReason reason);
    Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);
    void HandleTokenRevocation(TokenRevocation tokenRevocation);
    void HandleTokenRenewal(TokenRenewal tokenRenewal);
    void HandleSessionRemoved(SessionRemoved reason);
    void HandleAppUpdate(AppsContract appsContract);
    void HandleSendLogs(string id, string hostname);
}
