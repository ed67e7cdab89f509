/*
 * Exposes the client methods the TUN driver process calls over JSON-RPC. Each attribute gives the
 * wire method name, and each method passes its arguments directly to the matching handler on
 * VpnDriverCommunication.
 */
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Sites.Types;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// What the TUN driver process calls on the client, handed to the driver link.
/// </summary>
public class VpnDriverRpcService(VpnDriverCommunication communication)
{
    [JsonRpcMethod("status")]
    public void Status(Dictionary<string, SiteStatus> sites, string ip4, string ip6) => communication.HandleOnStatusDelegate(sites, ip4, ip6);

    /// <summary>
    /// The message stays a JsonNode here. The id and site id are passed on as received, so either
    /// may be null.
    /// </summary>
    [JsonRpcMethod("send-to")]
    public void SendTo(string id, string? siteId, JsonNode? message) => communication.HandleOnSendToMessage(id, siteId, message);

    [JsonRpcMethod("send-to-error")]
    public void SendToError(string id, string? siteId) => communication.HandleOnSendToError(id, siteId);

    [JsonRpcMethod("log")]
    public void Log(string message) => communication.HandleOnLogDelegate(message);

    [JsonRpcMethod("pause")]
    public void Pause(bool pause) => communication.HandlePauseResume(pause);

    [JsonRpcMethod("network-idle")]
    public void NetworkIdle(uint secondsIdle) => communication.HandleNetworkIdleStatus(secondsIdle);
}
