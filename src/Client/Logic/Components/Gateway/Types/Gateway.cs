using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    /// <summary>
    /// Equality covers all four fields, so two gateways that differ only in Weight are not equal.
    /// </summary>
    public readonly struct Gateway
    {
        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        /// <summary>
        /// <para>
        /// Gateway ID. This ia also known as the Gateway's config ID because it corresponds to the config item ID
        /// which is updated from the Controller.
        /// </para>
        /// <para>
        /// Gateway ID is **not** an ID defined in the appliance system config. It's a static ID that use for Controller/Client &lt; v5 compatibility.
        /// See GatewayController for more information. 
        /// </para>
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        [JsonPropertyName("protocol")]
        public string Protocol { get; }

        [JsonPropertyName("weight")]
        public int Weight { get; }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
        }
        
        bool Equals(Gateway other)
        {
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object? obj)
        {
            return obj is Gateway g && Equals(g);
        }

        public override int GetHashCode()
        {
            // Each step multiplies by 397 and XORs in the next field's hash, wrapping on overflow.
            // Example: Weight 2 with all strings null gives ((2*397)*397)*397 = 125,141,546.
            unchecked
            {
                var hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(Gateway left, Gateway right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }
}
