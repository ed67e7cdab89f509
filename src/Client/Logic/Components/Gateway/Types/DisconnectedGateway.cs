using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public class DisconnectedGateway
    {
        public DisconnectedGateway(string siteId, string gatewayId)
        {
            // ConfigId is the same fixed string for every instance; only the site and gateway IDs
            // vary.
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
        
        /// <summary>
        /// The config ID for the gateway. See <see cref="Gateway.Id"/> for more information.
        /// </summary>
        [JsonPropertyName("id")]
        public readonly string ConfigId;

        [JsonPropertyName("site-id")]
        public readonly string SiteId;

        [JsonPropertyName("gw-id")]
        public readonly string GatewayId;
    }
}
