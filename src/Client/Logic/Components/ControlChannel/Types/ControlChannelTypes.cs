/*
 * Small types for the control channel: outcome and connection enums, a request result pairing a
 * value with an error, wrappers over the gateway relay and collector contracts, token and session
 * records, and JSON-RPC error codes for log gathering and invalid requests.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public enum ProcessResult
{
    Success,
    Continue,
    Aborted,
    Failed
}

public enum Connection
{
    Connected,
    Disconnected
}

/// <summary>
/// A request's answer, or what went wrong.
/// </summary>
public class AsyncRequestResult<T>(T result, Exception? exception)
{
    public T Result { get; } = result;
    public Exception? Exception { get; } = exception;
}

public class GatewayConfigRelay(List<GatewayRelayContract> gateways)
{
    public List<GatewayRelayContract> Gateways { get; } = gateways;

    /// <summary>
    /// One gateway g1 at h1 with weight 5 prints "g1 (h1, 5)"; several are joined with ", ".
    /// </summary>
    public override string ToString() => string.Join(", ", Gateways.Select(g => $"{g.Name} ({g.Hostname}, {g.Weight})"));
}

/// <summary>
/// Where a site's traces go: a collector's address and port.
/// </summary>
public class OtelCollectorEndpoint(OtelConfigContract contract)
{
    public string? Ipv4 { get; } = contract.CollectorIpv4;
    public string? Ipv6 { get; } = contract.CollectorIpv6;
    public int Port { get; } = contract.CollectorPort;

    /// <summary>
    /// Valid needs a port from 1 to 65535 and at least one address that parses; Ipv4 null, Ipv6
    /// "::1" and port 4317 is valid, while any address with port 0 is not.
    /// </summary>
    public bool IsValid => Port is > 0 and < 65536 &&
                           (System.Net.IPAddress.TryParse(Ipv4 ?? "", out _) || System.Net.IPAddress.TryParse(Ipv6 ?? "", out _));

    /// <summary>
    /// Both addresses are printed even when one is null, so null, "::1", 4317 prints "/::1:4317".
    /// </summary>
    public override string ToString() => $"{Ipv4}/{Ipv6}:{Port}";
}

public record TokenRevocation(string? TokenId, string? Reason, int TimeLeft);

public record TokenRenewal(string? TokenId, int TimeLeft);

public record SessionRemoved(string? Reason);

public enum LogGatheringErrorCodes
{
    /// <summary>
    /// In the server-defined range, next to ControlChannelClient's -32001 to -32006.
    /// </summary>
    LogGatheringNotSupportedOnClient = -32010,
    GenericErrorOnClient = -32011
}

public enum RequestErrors
{
    /// <summary>
    /// JSON-RPC's standard Invalid Request code.
    /// </summary>
    InvalidRequest = -32600
}
