/*
 * Builds control packets byte by byte and feeds them to a VpnProxySite, checking what reaches the
 * device's control channel event or the site's dynamic route lists. Each packet is the byte 0xfa,
 * a subtype, a 16-bit big-endian payload length and the payload. JSON-RPC (7) and route (5, 10)
 * payloads start with a compression byte, 0 for plain and 2 for zlib.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Debug;
using Shared.Proxy;
using Shared.Vpn;

namespace Client.Tests;

/// <summary>
/// Control packets from a gateway's tunnel, as the native proxy hands them to the site.
/// </summary>
public class ControlPacketTests
{
    /// <summary>
    /// A 300-byte payload gives the length bytes 0x01 and 0x2c; lengths above 65535 would lose
    /// their high bits.
    /// </summary>
    private static byte[] Packet(byte subtype, byte[] payload) =>
        [0xfa, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload];

    private static byte[] Zlib(byte[] data)
    {
        using var output = new MemoryStream();
        // The ZLibStream is disposed before ToArray so its final block is written;
        // MemoryStream.ToArray still works after the zlib stream closes it.
        using (var zlib = new ZLibStream(output, CompressionLevel.Fastest))
        {
            zlib.Write(data);
        }

        return output.ToArray();
    }

    /// <summary>
    /// A fragment is subtype 8 carrying subtype 7, the compression byte and a 32-bit big-endian
    /// count of bytes still to come after this chunk, with 0 on the last; a 350-byte message split
    /// at 100 would send 250, then 0.
    /// </summary>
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
        // Here the zlib stream is split, not the JSON, so the site has to join the chunks before
        // inflating.
        Feed(Fragment(2, compressed[..20], compressed.Length - 20));
        Feed(Fragment(2, compressed[20..], 0));
        var badLength = Packet(7, [0, .. Json("bad")]);
        // Raising the low length byte makes the declared length disagree with the bytes carried,
        // and the packet yields no message.
        badLength[3]++;
        Feed(badLength);

        Assert.Equal(["plain", "zlib", "fragmented", "fragmented-zlib"], received);
    }

    [Fact]
    public async Task RoutePacketsReplaceTheSitesDynamicRoutesAndOnlyTheDifferenceReachesTheProxy()
    {
        var device = await ProxyVpnDevice.CreateAsync(new NullProxyAutoConfig());
        var site = new VpnProxySite(new VpnSite
        {
            Name = "site-a", Gateways = [], Ip4 = "100.64.0.2", Routes = ["10.1.0.0/16"], EntitlementBasedRouting = true
        }, device);
        var ignoring = new VpnProxySite(new VpnSite { Name = "site-b", Gateways = [], Ip4 = "100.64.0.3" }, device);
        // Log's level and file are static, so they are saved here and restored in the finally
        // block.
        var (level, file) = (Log.Level, Log.FilePath);
        Log.Level = EventLevel.Debug;
        Log.FilePath = Path.GetTempFileName();
        void Feed(VpnProxySite target, byte subtype, byte[] payload)
        {
            var packet = Packet(subtype, payload);
            target.HandleControlPacket(packet, packet.Length, true);
        }

        try
        {
            Feed(site, 5, [0, 4, 24, 10, 1, 2, 0, 4, 24, 10, 1, 2, 0, 4, 16, 10, 1, 0, 0, 4, 0, 0, 0, 0, 0, 4, 8, 127, 0, 0, 0]);
            Assert.Equal(["10.1.2.0/24", "10.1.0.0/16"], site.DynamicRoutes);
            Feed(site, 5, [0, 4, 24, 10, 3, 0, 0]);
            // Subtype 10 with zlib: the compression byte 2 stays outside, and only the route
            // entries are compressed.
            Feed(site, 10, [2, .. Zlib([4, 32, 10, 3, 0, 9])]);
            Feed(ignoring, 5, [0, 4, 24, 10, 4, 0, 0]);

            Assert.Equal(["10.3.0.0/24"], site.DynamicRoutes);
            Assert.Equal(["10.3.0.9/32"], site.DynamicExcludedRoutes);
            Assert.Empty(ignoring.DynamicRoutes);
            var log = await File.ReadAllTextAsync(Log.FilePath);
            // Split gives one more part than there are matches, so exactly one part after the
            // first means the duplicate route was added once.
            Assert.Single(log.Split("Adding route 10.1.2.0/24")[1..]);
            Assert.DoesNotContain("Adding route 10.1.0.0/16", log);
            Assert.Contains("Removing route 10.1.2.0/24", log);
            Assert.Contains("Adding route 10.3.0.0/24", log);
            Assert.Contains("Adding Excluded route 10.3.0.9/32", log);
        }
        finally
        {
            File.Delete(Log.FilePath!);
            (Log.Level, Log.FilePath) = (level, file);
        }
    }
}
