using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>
/// One control channel message for a site's gateway.
/// </summary>
public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("site-id")]
    public string? SiteId { get; set; }

    [JsonPropertyName("message")]
    public object? Message { get; set; }
}
