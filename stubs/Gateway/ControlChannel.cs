using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using ControllerStandIn;

namespace GatewayStandIn;

/// <summary>
/// The gateway's side of the control channel: one JSON-RPC message per 0xfa 07 packet, whose first
/// payload byte says the compression (0 none, 2 zlib). "login" and "update-tokens" carry the
/// client's tokens: the claims and entitlement tokens must be signed by the controller's CA key and
/// unexpired; a refusal answers error -32001 (claims token) or -32003 (entitlement token) with the
/// token's id as data. "unreachable-sites" is a notification.
/// </summary>
public sealed class ControlChannel(CertificateAuthority ca)
{
    public ConcurrentQueue<string> Logins { get; } = new();

    /// <summary>
    /// The claims of every claims token that a login or token update brought.
    /// </summary>
    public ConcurrentQueue<string> Claims { get; } = new();

    /// <summary>
    /// The sites of each unreachable-sites notification, comma-separated.
    /// </summary>
    public ConcurrentQueue<string> UnreachableSites { get; } = new();

    public static byte[] Notification(string method, JsonNode parameters) =>
        [0, .. Encoding.UTF8.GetBytes(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters }.ToJsonString())];

    /// <summary>
    /// The answer to a request, as a packet payload; null for a notification or a response.
    /// </summary>
    public byte[]? Answer(byte[] payload)
    {
        if (payload.Length < 2)
        {
            return null;
        }

        var json = payload[0] == 2 ? Inflate(payload[1..]) : Encoding.UTF8.GetString(payload, 1, payload.Length - 1);
        if (JsonNode.Parse(json) is not JsonObject message || message["method"] is null)
        {
            return null;
        }

        var method = (string)message["method"]!;
        Console.WriteLine($"Control channel: {method}");
        if (method == "unreachable-sites")
        {
            UnreachableSites.Enqueue(string.Join(",", message["params"]?["sites"]?.AsArray().Select(site => (string?)site) ?? []));
        }

        if (message["id"] is not { } id)
        {
            return null;
        }

        var answer = method is "login" or "update-tokens" ? CheckTokens(method, message["params"]) : new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = -32601, ["message"] = $"No method '{method}'." }
        };
        answer["jsonrpc"] = "2.0";
        answer["id"] = id.DeepClone();
        return [0, .. Encoding.UTF8.GetBytes(answer.ToJsonString())];
    }

    private JsonObject CheckTokens(string method, JsonNode? parameters)
    {
        var claimsToken = (string?)parameters?["claimsToken"];
        var entitlementToken = (string?)parameters?["entitlementToken"];
        var claims = Tokens.Verify(claimsToken, ca.Key);
        if (claims == null && (method == "login" || claimsToken != null))
        {
            return Refusal(-32001, "The claims token is not valid.", IdOf(claimsToken));
        }

        var entitlement = Tokens.Verify(entitlementToken, ca.Key);
        if (entitlement == null && (method == "login" || entitlementToken != null))
        {
            return Refusal(-32003, "The entitlement token is not valid.", IdOf(entitlementToken));
        }

        if (method == "login")
        {
            Logins.Enqueue((string)claims!["username"]!);
        }

        foreach (var claim in (claims?["claims"] as JsonArray ?? []).Select(claim => (string?)claim).OfType<string>())
        {
            Console.WriteLine($"Control channel: claim '{claim}'");
            Claims.Enqueue(claim);
        }

        return new JsonObject { ["result"] = true };
    }

    private static JsonObject Refusal(int code, string message, string? tokenId) => new()
    {
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["data"] = tokenId }
    };

    /// <summary>
    /// The id of a token whose signature does not hold, read from its payload.
    /// </summary>
    private static string? IdOf(string? token)
    {
        var parts = token?.Split('.');
        try
        {
            return parts is { Length: 3 } ? (string?)JsonNode.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[1]))?["jti"] : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string Inflate(byte[] data)
    {
        using var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
        using var reader = new StreamReader(zlib, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
