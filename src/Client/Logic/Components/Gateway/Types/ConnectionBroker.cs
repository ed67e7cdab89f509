/*
 * An immutable broker entry holding an Id and an Address, serialized as "id" and "address" and
 * compared by the value of both strings.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct ConnectionBroker
    {
        public ConnectionBroker(string id, string address)
        {
            Id = id;
            Address = address;
        }

        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}";
        }
        
        /// <summary>
        /// Ordinal, null-tolerant comparison of both fields. It has private default access, so the
        /// struct does not implement IEquatable, and callers go through the object overload or the
        /// operators.
        /// </summary>
        bool Equals(ConnectionBroker other)
        {
            return string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object? obj)
        {
            return obj is ConnectionBroker b && Equals(b);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Address and Id are combined by multiplying by 397 and XOR-ing. A null string, as
                // in a default struct, counts as 0, and unchecked lets the product wrap.
                return ((Address != null ? Address.GetHashCode() : 0) * 397) ^
                       (Id != null ? Id.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ConnectionBroker left, ConnectionBroker right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ConnectionBroker left, ConnectionBroker right)
        {
            return !left.Equals(right);
        }
    }
}
