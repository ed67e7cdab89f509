/*
 * JSON bodies exchanged with a gateway on the control channel, mapped by System.Text.Json through
 * JsonPropertyName attributes. Most describe what the gateway pushes: gateway relays, collector
 * settings, remedies and one-of choices, token renewal and revocation, session removal, app lists
 * and log requests. TokensContract and UnreachableSitesContract are what ControlChannelClient
 * sends. Domain types such as GatewayConfigRelay and OtelCollectorEndpoint wrap some of them.
 */
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.ClientApps.Remedies;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

// What the gateway sends on the control channel, with camelCase names.

public class GatewayConfigRelayContract
{
    /// <summary>
    /// Initialized to an empty list, so a body without "gateways" still yields a usable list.
    /// </summary>
    [JsonPropertyName("gateways")] public List<GatewayRelayContract> Gateways { get; set; } = [];
}

public class GatewayRelayContract
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("hostname")] public string? Hostname { get; set; }
    [JsonPropertyName("weight")] public int Weight { get; set; }
}

public class OtelConfigContract
{
    [JsonPropertyName("collectorIpv4")] public string? CollectorIpv4 { get; set; }
    [JsonPropertyName("collectorIpv6")] public string? CollectorIpv6 { get; set; }
    /// <summary>
    /// 0 when the field is absent; OtelCollectorEndpoint.IsValid rejects any port outside 1 to
    /// 65535.
    /// </summary>
    [JsonPropertyName("collectorPort")] public int CollectorPort { get; set; }
}

public class OneOfContract
{
    [JsonPropertyName("groupId")] public string? GroupId { get; set; }
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
    [JsonPropertyName("actions")] public List<OneOfActionContract>? Actions { get; set; }
}

public class OneOfActionContract
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("actionIdentifier")] public string? ActionIdentifier { get; set; }
    [JsonPropertyName("claimSuffix")] public string? ClaimSuffix { get; set; }
    /// <summary>
    /// Guid.Empty when the field is absent.
    /// </summary>
    [JsonPropertyName("providerId")] public Guid ProviderId { get; set; }
}

public class DisplayMessageContract
{
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("actionIdentifier")] public string? ActionIdentifier { get; set; }
}

public class RemedyContract
{
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("claimSuffix")] public string? ClaimSuffix { get; set; }
    /// <summary>
    /// Guid.Empty when absent; RemedyCreation uses Guid.Empty for the "reason" remedy instead of
    /// this value.
    /// </summary>
    [JsonPropertyName("providerId")] public Guid ProviderId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
    [JsonPropertyName("actionIdentifier")] public string? ActionIdentifier { get; set; }
}

public class TokenRenewalNotificationContract
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("timeLeft")] public int TimeLeft { get; set; }
}

public class TokenRevocationContract
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("timeLeft")] public int TimeLeft { get; set; }
}

public class SessionRemovedContract
{
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}

/// <summary>
/// An app a site offers: its name, the address it opens, how the UI opens it, whether the admin
/// blocks it, and the remedies asked for before it opens. Entitlement tokens carry the same form.
/// </summary>
public class AppContract
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("type")] public AppShortcutType Type { get; set; }
    [JsonPropertyName("blocked")] public bool Blocked { get; set; }
    /// <summary>
    /// Empty by default; ClientAppParser hands this list into ClientApp as it is.
    /// </summary>
    [JsonPropertyName("remedies")] public List<ClientAppRemedy> Remedies { get; set; } = [];
}

public class AppsContract
{
    /// <summary>
    /// Has no JsonPropertyName, so its JSON name follows the serializer's naming policy.
    /// ClientAppParser uses each key as the app's Id, and as its display name when Name is null.
    /// </summary>
    public Dictionary<string, AppContract> Apps { get; set; } = [];
}

public class SendLogsContract
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("hostname")] public string? Hostname { get; set; }
}

/// <summary>
/// What the client sends: its tokens, for a login or an update.
/// </summary>
public class TokensContract
{
    [JsonPropertyName("claimsToken")] public string? ClaimsToken { get; set; }
    /// <summary>
    /// Holds the device claims token as built by TokenParser.CreateDeviceClaimsToken, or null when
    /// none is sent.
    /// </summary>
    [JsonPropertyName("untrustedClaimsToken")] public string? UntrustedClaimsToken { get; set; }
    [JsonPropertyName("entitlementToken")] public string? EntitlementToken { get; set; }
}

public class UnreachableSitesContract
{
    /// <summary>
    /// Filled by ControlChannelClient from SiteIdentifier.Name, so entries may be null.
    /// </summary>
    [JsonPropertyName("sites")] public List<string?> Sites { get; set; } = [];
}
