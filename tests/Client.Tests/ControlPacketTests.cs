using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Proxy;
using Shared.Vpn;

namespace Client.Tests;

/// <summary>
/// Control packets from a gateway's tunnel, as the native proxy hands them to the site.
/// </summary>
public class ControlPacketTests
{
    private static byte[] Packet(byte subtype, byte[] payload) =>
        [0xfa, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload];

    private static byte[] Zlib(byte[] data)
    {
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Fastest))
        {
            zlib.Write(data);
        }

        return output.ToArray();
    }

    private static byte[] Fragment(byte compression, byte[] chunk, int remaining) =>
        Packet(8, [7, compression, (byte)(remaining >> 24), (byte)(remaining >> 16), (byte)(remaining >> 8), (byte)remaining, .. chunk]);

    [Fact]
    public async Task JsonRpcMessagesArriveWholePlainZlibOrFragmentedAndBadHeadersAreDropped()
    {
        var device = await ProxyVpnDevice.CreateAsync(new NullProxyAutoConfig());
        var site = new VpnProxySite(new VpnSite { Name = "site-a", Gateways = [] }, device);
        var received = new List<string?>();
        device.OnControlChannelMessageReceived += (_, message) => received.Add(message?["method"]?.ToString());
        byte[] Json(string method) => Encoding.UTF8.GetBytes(new JsonObject
        {
            ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = new JsonObject { ["message"] = new string('x', 300) }
        }.ToJsonString());
        void Feed(byte[] packet, bool checkHeader = true) => site.HandleControlPacket(packet, packet.Length, checkHeader);

        Feed(Packet(7, [0, .. Json("plain")]));
        Feed(Packet(7, [2, .. Zlib(Json("zlib"))]));
        var whole = Json("fragmented");
        Feed(Fragment(0, whole[..100], whole.Length - 100));
        Feed(Fragment(0, whole[100..], 0));
        var compressed = Zlib(Json("fragmented-zlib"));
        Feed(Fragment(2, compressed[..20], compressed.Length - 20));
        Feed(Fragment(2, compressed[20..], 0));
        var badLength = Packet(7, [0, .. Json("bad")]);
        badLength[3]++;
        Feed(badLength);

        Assert.Equal(["plain", "zlib", "fragmented", "fragmented-zlib"], received);
    }
}
