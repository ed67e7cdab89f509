/*
 * Sends login and token-update requests to a gateway over JSON-RPC and turns each reply into a
 * result held by a request handler. Begin builds a TokensContract from whichever tokens are given,
 * starts the call on a thread-pool task and returns the handler at once. The task reports an
 * accepted flag or an exception through the callback from CreateRequest. Gateway refusals become
 * typed exceptions by error code, and lost connections become IOException. Incoming calls go to
 * the ControlChannelClientRpcService given at construction.
 */
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Threading;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Shared.Utility.Rpc;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// JSON-RPC to a gateway over the site's control channel: "login" and "update-tokens" with the
/// client's tokens (answered true or false), and the "unreachable-sites" notification. A refusal's
/// error code tells what the gateway wants.
/// </summary>
public class ControlChannelClient : IControlChannelClient
{
    /// <summary>
    /// Codes in JSON-RPC's server-defined error range; ToException maps each to its own exception
    /// type.
    /// </summary>
    public const int ClaimsTokenInvalid = -32001;
    public const int NewClaimsTokenRequired = -32002;
    public const int NewEntitlementTokenRequired = -32003;
    public const int ApiVersionIncompatible = -32004;
    public const int SessionNotFound = -32005;
    public const int InvalidDeviceClaims = -32006;

    private readonly JsonRpc _rpc;
    private readonly string _debugName;

    public ControlChannelClient(ITextMessageCommunication communication, ControlChannelClientRpcService service, string debugName)
    {
        _debugName = debugName;
        _rpc = CommunicationStream.Attach(communication, service);
    }

    /// <summary>
    /// Connected until the JsonRpc object is disposed or its Completion task has finished.
    /// </summary>
    public Connection Connection => _rpc.IsDisposed || _rpc.Completion.IsCompleted ? Connection.Disconnected : Connection.Connected;

    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) =>
        Begin("login", claimsToken, deviceClaimsToken, entitlementToken);

    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken,
        EntitlementToken? entitlementToken) =>
        Begin("update-tokens", claimsToken, deviceClaimsToken, entitlementToken);

    public void BeginSendUnreachableSites(List<SiteIdentifier> unreachableSites)
    {
        // A JSON-RPC notification gets no answer, so nothing reports back to the caller.
        BackgroundTask.Run(() => _rpc.NotifyWithParameterObjectAsync("unreachable-sites",
            new UnreachableSitesContract { Sites = unreachableSites.Select(site => site.Name).ToList() }), $"{_debugName}: unreachable sites");
    }

    private IControlChannelRequestHandler Begin(string method, ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken,
        EntitlementToken? entitlementToken)
    {
        var handler = new ControlChannelRequestHandler(_debugName);
        // The callback exists before the task starts, so the task always has somewhere to report,
        // even when the call finishes at once.
        var collect = handler.CreateRequest();
        // A null token leaves its field null; BeginLogin passes all three, while BeginUpdateTokens
        // may pass any subset.
        var tokens = new TokensContract
        {
            ClaimsToken = claimsToken?.Token,
            UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken?.Token
        };
        // The task is not awaited; its outcome reaches the handler only through collect.
        _ = Task.Run(async () =>
        {
            try
            {
                // The gateway answers a bool: true accepted, false refused without an error.
                var accepted = await _rpc.InvokeWithParameterObjectAsync<bool>(method, tokens).ConfigureAwait(false);
                collect(new AsyncRequestResult<bool>(accepted, null), method);
            }
            catch (RemoteInvocationException e)
            {
                // The gateway's error reply yields false plus the exception its code selects.
                collect(new AsyncRequestResult<bool>(false, ToException(e)), method);
            }
            catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException or IOException)
            {
                // Transport failures are wrapped as IOException with the original as inner
                // exception, so callers can handle them alike.
                collect(new AsyncRequestResult<bool>(false, new IOException(e.Message, e)), method);
            }
        });
        return handler;
    }

    /// <summary>
    /// The gateway's refusal as the exception GatewayLogic acts on; the error data is the token's id.
    /// </summary>
    private static Exception ToException(RemoteInvocationException e)
    {
        // Prefers the deserialized error data over the raw data; either becomes a string token id,
        // or null when both are null.
        var tokenId = (e.DeserializedErrorData ?? e.ErrorData)?.ToString();
        // Error code -32002 with data "abc" gives NewClaimsTokenRequiredException("abc", message);
        // an unlisted code such as -32000 gives OperationFailedException.
        return e.ErrorCode switch
        {
            ClaimsTokenInvalid => new ClaimsTokenInvalidException(tokenId, e.Message),
            NewClaimsTokenRequired => new NewClaimsTokenRequiredException(tokenId, e.Message),
            NewEntitlementTokenRequired => new NewEntitlementTokenRequiredException(tokenId, e.Message),
            ApiVersionIncompatible => new ApiVersionIncompatibleException(e.Message, e),
            SessionNotFound => new SessionNotFoundException(e.Message),
            InvalidDeviceClaims => new InvalidDeviceClaimsException(e.Message),
            _ => new OperationFailedException(e.Message)
        };
    }

    public void Dispose()
    {
        // Once disposed, Connection reports Disconnected.
        _rpc.Dispose();
    }
}
