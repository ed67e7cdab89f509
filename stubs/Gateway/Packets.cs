using System.Net;

namespace GatewayStandIn;

/// <summary>
/// Payloads of the packets a gateway pushes.
/// </summary>
public static class Packets
{
    /// <summary>
    /// ROUTES or EXCLUDED_ROUTES: no compression, then per route its family (4 or 6), prefix and address.
    /// </summary>
    public static byte[] Routes(IEnumerable<string> routes)
    {
        var payload = new List<byte> { 0 };
        foreach (var route in routes)
        {
            var parts = route.Split('/');
            var address = IPAddress.Parse(parts[0]).GetAddressBytes();
            payload.Add((byte)(address.Length == 4 ? 4 : 6));
            payload.Add(byte.Parse(parts[1]));
            payload.AddRange(address);
        }

        return payload.ToArray();
    }

    /// <summary>
    /// APP_HEALTH: a byte, then the apps in all and the unhealthy ones, each 32-bit big-endian.
    /// </summary>
    public static byte[] AppHealth(uint total, uint unhealthy)
    {
        var payload = new byte[9];
        payload[1] = (byte)(total >> 24);
        payload[2] = (byte)(total >> 16);
        payload[3] = (byte)(total >> 8);
        payload[4] = (byte)total;
        payload[5] = (byte)(unhealthy >> 24);
        payload[6] = (byte)(unhealthy >> 16);
        payload[7] = (byte)(unhealthy >> 8);
        payload[8] = (byte)unhealthy;
        return payload;
    }
}
