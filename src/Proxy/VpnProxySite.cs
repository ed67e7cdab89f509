/*
 * Manages one VPN site's tunnel to a gateway. It picks a gateway by app health, recent failures
 * and weight, resolves the gateway's host, opens the tunnel through SslWrapper and reports each
 * status change to the owning ProxyVpnDevice. Control packets read from the tunnel go through
 * HandleControlPacket, which answers pings, records readiness and rules, rebuilds fragmented
 * packets by calling itself on the result, turns route lists into add/remove calls, passes
 * JSON-RPC text to the device and asks for a reconnect when app health favours another gateway.
 * SendTo builds outgoing JSON-RPC control packets, compressing and fragmenting them as needed.
 * Both write to the tunnel handle that ConnectAsync sets and CloseTunnel zeroes.
 */
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Vpn;
using Shared.Utility.Version;

namespace Shared.Proxy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;

    /// <summary>
    /// Per-site state: the JSON-mapped configuration copied from a VpnSite, plus the live tunnel,
    /// the chosen gateway, fragment reassembly state and the dynamic route lists learned from the
    /// gateway.
    /// </summary>
    public class VpnProxySite
    {
        /// <summary>
        /// Owner that receives site status, JSON-RPC text, route additions and removals, and
        /// reconnect requests.
        /// </summary>
        ProxyVpnDevice _vpnDevice;
        /// <summary>
        /// Handle returned by shim_connect; 0 means no tunnel, and both a failed connect and
        /// CloseTunnel put it back to 0.
        /// </summary>
        private UInt32 _tunnel;

        /// <summary>
        /// Gateway chosen by the last ConnectAsync; app-health messages update its counters, and
        /// CheckAppHealth compares the other gateways against it.
        /// </summary>
        private VpnGateway _currentVpnGateway;

        /// <summary>
        /// Hostname passed to shim_connect, or empty when the gateway's Hostname is already an IP
        /// literal, because LookUpAsync then returns it unchanged.
        /// </summary>
        private string _currentHost;
        /// <summary>
        /// Address that LookUpAsync returned for the current gateway, passed to shim_connect and
        /// reported in site status.
        /// </summary>
        private string _currentIP;

        /// <summary>
        /// NAT mode read from the tunnel after a successful connect; cleared to null whenever the
        /// site is reported down.
        /// </summary>
        private string _natMode;

        const string _debugName = "VPN Proxy Site";

        /// <summary>
        /// Set by a RULES control message and cleared by CloseTunnel.
        /// </summary>
        private bool _tunnelRulesReady;

        /// <summary>
        /// Reassembly buffer for a fragmented control packet: five header bytes followed by the
        /// data received so far; null when no reassembly is running.
        /// </summary>
        private byte[] _fragmentPacket = null;
        /// <summary>
        /// Count of data bytes gathered so far; 0 means the next fragment is treated as the first
        /// of a new packet.
        /// </summary>
        private UInt32 _fragmentPacketPos;
        /// <summary>
        /// Data bytes the finished packet will hold, taken from the first fragment; reassembly ends
        /// when the position reaches it.
        /// </summary>
        private UInt32 _fragmentTotalLength;
        /// <summary>
        /// Inner subtype and compression byte from the first fragment; a later fragment with
        /// different values is rejected as out of order.
        /// </summary>
        private byte _fragmentSubtype;
        private byte _fragmentCompression;

        /// <summary>
        /// Routes from the last ROUTES message, already filtered and deduplicated;
        /// UpdateDynamicRoutes swaps in a new list object each time.
        /// </summary>
        List<string> _dynamicRoutes;

        /// <summary>
        /// Excluded routes from the last excluded-routes message, kept the same way as the included
        /// routes.
        /// </summary>
        List<string> _dynamicExcludedRoutes;

        /// <summary>
        /// Returns the live list, which becomes a different object after each route update, so
        /// callers holding it see no later changes.
        /// </summary>
        public List<string> DynamicRoutes
        {
            get
            {
                return this._dynamicRoutes;
            }
        }


        public List<string> DynamicExcludedRoutes
        {
            get
            {
                return this._dynamicExcludedRoutes;
            }
        }

        /*
         * Control message specification
         * 
         * byte    0: 0xfa               CONTROL
         * byte    1: subtype
         * byte 2 - 3: payload length
         * byte 4 - n: payload
         */

        const int CTRL_MSG_HDR_SIZE = 4;
        /// <summary>
        /// One compression byte follows the control header in JSON-RPC, route and reassembled
        /// messages.
        /// </summary>
        const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// Fragment header inside the payload: inner subtype, compression byte and a four-byte
        /// big-endian count of data bytes still to come after this fragment.
        /// </summary>
        const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// Largest TLS plaintext record (2^14 bytes); SendTo refuses a DTLS message whose whole
        /// packet is larger than this.
        /// </summary>
        const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// 65535 minus the 6-byte fragment header, so a fragment's payload length still fits the
        /// 16-bit length field at bytes 2–3.
        /// </summary>
        const int MAX_FRAGMENT_DATA_LEN = 65529;
        /// <summary>
        /// Control header (4) plus the largest 16-bit payload (65535); size of the buffer that
        /// SendTo reuses for every outgoing fragment.
        /// </summary>
        const int MAX_PACKET_SIZE = 65539;

        const byte VpnTypeCtrl = 0xfa;  /* CONTROL/UNCOMPRESSED/COMPRESSED */

        /* Control message subtypes */
        const byte VpnSubTypeReady = 0;  /* READY from gateway */
        const byte VpnSubTypeStatistics = 1;  /* Statistics frame */
        const byte VpnSubTypePing = 2;  /* Ping request */
        const byte VpnSubTypePong = 3;  /* Ping response */
        const byte VpnSubTypeRulesInPlace = 4;  /* Rules are in place */
        const byte VpnSubTypeRoutes = 5;  /* Routes from gateway */
        const byte VpnSubTypeIpStates = 6;  /* State change for IP addresses */
        const byte VpnSubTypeJsonRpc = 7;  /* JSON-RPC method call */
        const byte VpnSubTypeFragment = 8;  /* Fragmented packet */
        const byte VpnSubTypeAppHealth = 9;  /* Application health status */
        const byte VpnSubTypeExcludedRoutes = 10; /* Dynamic excluded split tunnelling routes */

        const byte Uncompressed = 0x00;
        /// <summary>
        /// The only compression value besides Uncompressed that the receive paths unpack; any other
        /// value makes them drop the message.
        /// </summary>
        const byte ZlibCompression = 0x02;

        /* Address family identifiers for route entries */
        const byte IpRouteInet4 = 4;
        const byte IpRouteInet6 = 6;
        #region base variable

        [JsonPropertyName("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Left out of the JSON output when null; a non-null value also lets IPv4 dynamic routes be
        /// learned.
        /// </summary>
        [JsonPropertyName("Ip4")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip4 { get; set; }

        /// <summary>
        /// Left out of the JSON output when null; a non-null value also lets IPv6 dynamic routes be
        /// learned.
        /// </summary>
        [JsonPropertyName("Ip6")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get; set; }

        /// <summary>
        /// Static routes. A dynamic route is added to the device only when this list is non-null
        /// and does not already hold that route.
        /// </summary>
        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; }

        /// <summary>
        /// Candidates for PickGateway. Null entries are skipped, and the gateway objects are
        /// changed in place, including DeadAt and the app-health counters.
        /// </summary>
        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        /// <summary>
        /// When false, ROUTES and excluded-routes messages are ignored and the dynamic lists stay
        /// as they are.
        /// </summary>
        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        [JsonPropertyName("ConnectionBrokers")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string ConnectionBrokers { get; set; }

        /// <summary>
        /// Site id passed to the device's add and remove route calls; the constructor sets it to
        /// -1.
        /// </summary>
        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }
        #endregion

        /// <summary>
        /// Copies the site's settings. Routes and Gateways share the site's list objects,
        /// ExcludedRoutes falls back to an empty list, and both dynamic lists start empty.
        /// </summary>
        public VpnProxySite(VpnSite site,
            ProxyVpnDevice vpn)
        {
            this._vpnDevice = vpn;
            this._dynamicRoutes = new List<string>();
            this._dynamicExcludedRoutes = new List<string>();
            this.Name = site.Name;
            this.Ip4 = site.Ip4;
            this.Ip6 = site.Ip6;
            this.Routes = site.Routes;
            this.Gateways = site.Gateways;
            this.ExcludedRoutes = site.ExcludedRoutes != null ? site.ExcludedRoutes : new List<string>();
            this.SpaConfigWithMode = site.SpaConfigWithMode;
            this.EntitlementBasedRouting = site.EntitlementBasedRouting;
            this.ConnectionBrokers = site.ConnectionBrokers;
            this.ProxySiteId = -1;
        }

        /// <summary>
        /// Current tunnel handle, 0 while not connected.
        /// </summary>
        public uint Tunnel
        {
            get { return _tunnel; }
        }


       

        /// <summary>
        /// Returns null for a null host and returns an IP literal unchanged. Otherwise it resolves
        /// the name and picks one address at random. Caught lookup failures are logged and leave
        /// result at its initial empty value, which ConnectAsync then stores as the current IP.
        /// </summary>
        private async Task<string> LookUpAsync(string host)
        {
            if (host == null)
            {
                return null;
            }

            string result = "";

            IPAddress ip;

            if (IPAddress.TryParse(host, out ip))
            {
                return host;
            }

#pragma warning disable CA1031
            // Do not catch general exception types
            try
            {
                IPHostEntry ent = await DNSLookup.ResolveAsync(host, 10).ConfigureAwait(false);

                Random rnd = new Random();

                // Choosing a random entry spreads connections over all the addresses the host
                // resolves to.
                result = ent.AddressList[rnd.Next(0, ent.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }
            catch (AggregateException e)
            {
                // Handle treats SocketException inner exceptions as handled and throws a new
                // AggregateException holding any others.
                e.Handle((x) =>
                {
                    if (x is SocketException)
                    {
                        SslWrapper.shim_log_device("lookup of " + host + " failed: " + x.Message);

                        return true; // handle these exceptions
                    }
                    return false; // let anything else stop the application.
                });
            }
            catch (System.IO.IOException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }


#pragma warning restore CA1031
            return result;
        }

        /// <summary>
        /// Chooses a gateway in stages. First a weighted random pick among gateways that are usable
        /// now and have the fewest unhealthy apps. Then the first gateway never marked dead. Then,
        /// by minimum health, the gateway that died earliest or the one with the fewest unhealthy
        /// apps. Returns null when Gateways is null, and also when no non-null gateway exists,
        /// since the final fold then yields null.
        /// </summary>
        VpnGateway PickGateway()
        {

            if (Gateways == null)
            {
                return null;
            }

            // Pick the gateways with the least unhealthy apps                                                      
            uint? unhealthy = Gateways.Min(gw => gw?.AppsUnhealthy);

            // Find a gateway based on weight, but only gateways with fewest unhealthy apps                         
            int totweight = 0;


            // A gateway counts when it is non-null, was not marked dead in the last 30 seconds
            // (DeadAt at MinValue always passes) and has no more unhealthy apps than the minimum;
            // a null minimum makes the comparison false for every gateway.
            foreach (VpnGateway gw in this.Gateways)
            {
                if (gw != null &&
                    DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                    gw.AppsUnhealthy <= unhealthy)
                {
                    totweight += gw.Weight;
                }
            }

            // Finds the first gateway whose running weight total goes above w. With weights 1 and
            // 3 the total is 4: w = 0 selects the first and w = 1, 2 or 3 the second. Zero-weight
            // gateways can never be chosen here.
            if (totweight > 0)
            {
                Random rnd = new Random();
                Int64 w = rnd.Next(0, totweight);

                totweight = 0;
                foreach (VpnGateway gw in this.Gateways)
                {
                    if (gw != null &&
                        DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                        gw.AppsUnhealthy <= unhealthy)
                    {
                        totweight += gw.Weight;
                        if (totweight > w)
                        {
                            return gw;
                        }
                    }
                }
            }


            // No weighted pick: fall back to the first gateway never marked dead, or reset by
            // ConnectAsync.
            foreach (VpnGateway gw in this.Gateways)
            {
                if (gw?.DeadAt == DateTime.MinValue)
                {
                    return gw;
                }
            }

            // With no unhealthy apps at the minimum, the fold keeps the gateway with the earliest
            // DeadAt; otherwise it keeps the one with the fewest unhealthy apps. On a tie, or when
            // the next entry is null, the earlier choice stays.
            if (unhealthy == 0)
            {
                return this.Gateways.Aggregate(default(VpnGateway),
                (best, next) => best != null && !(best.DeadAt > next?.DeadAt) ? best : next, // Folding step function
                best => best); // Result transformer function;
            }
            else
            {
                return this.Gateways.Aggregate(default(VpnGateway),
                    (best, next) => best != null && !(best.AppsUnhealthy > next?.AppsUnhealthy) ? best : next, // Folding step function
                    best => best); // Result transformer function;
            }
        }


        /// <summary>
        /// Connects to a gateway from PickGateway with the given p12 and ca values and reports Down
        /// or Connected to the device. Up is reported later, when a READY message arrives. Returns
        /// the driver's error code, or GenericError when no gateway could be picked.
        /// </summary>
        public async Task<VpnErrorCode> ConnectAsync(string p12, string ca)
        {
            this._currentVpnGateway = PickGateway();

            if (this._currentVpnGateway == null)
            {
                this._vpnDevice.SetSiteStatus(this.Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.GenericError, null);

                return VpnErrorCode.GenericError;
            }

            // Clears the chosen gateway's health and dead time before trying it; a failure below
            // stamps DeadAt again, so PickGateway skips it for 30 seconds.
            this._currentVpnGateway.AppsTotal = 0;
            this._currentVpnGateway.AppsUnhealthy = 0;
            this._currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            this._currentVpnGateway.DeadAt = DateTime.MinValue;

            VpnDriverError error;


            string ip = await LookUpAsync(this._currentVpnGateway.Hostname).ConfigureAwait(false);

            this._currentIP = ip;
            // When the lookup returned the hostname itself (an IP literal), no separate host name
            // is passed on; otherwise the hostname goes with the resolved address.
            this._currentHost = this._currentIP != this._currentVpnGateway.Hostname ? this._currentVpnGateway.Hostname : "";

            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connecting to Site '{this.Name}' using {this._currentHost}:{this._currentVpnGateway.Port} ({this._currentIP}) with {this._currentVpnGateway.Protocol}."));

            _natMode = null;

            // DTLS and QUIC are selected only by an exact, case-sensitive "dtls" or "quic"
            // Protocol value; a null Protocol selects neither.
            this._tunnel = SslWrapper.shim_connect(
                this.Name,
                this._currentHost,
                this._currentIP,
                this._currentVpnGateway.Port, 30, true,
                this._currentVpnGateway.Protocol == null ? false : this._currentVpnGateway.Protocol.Equals("dtls"),
                this._currentVpnGateway.Protocol == null ? false : this._currentVpnGateway.Protocol.Equals("quic"),
                p12,
                ca,
                this.SpaConfigWithMode?.Mode?.ToLower(),
                this.SpaConfigWithMode != null ? this.SpaConfigWithMode.Name : null,
                this.SpaConfigWithMode != null ? this.SpaConfigWithMode.Key : null,
                null,
                ApplicationVersion.Current().Version,
                this.ConnectionBrokers,
                out error);

            // Both a zero handle and a nonzero error count as failure; a handle that was opened
            // despite an error is disconnected so _tunnel ends at 0.
            if (this._tunnel == 0 || (error.VpnErrorCode != VpnErrorCode.None))
            {
                this._currentVpnGateway.DeadAt = DateTime.Now;
                this._natMode = null;
                this._vpnDevice.SetSiteStatus(this.Name, null, null, null, VpnSiteStatus.Down, error.VpnErrorCode, null);

                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection to {this._currentHost} ({this._currentIP}) failed: {error.ToLogString()}"));

                if (this._tunnel != 0)
                {
                    SslWrapper.shim_disconnect(this._tunnel);
                    this._tunnel = 0;
                }

            }
            else
            {
                // NAT mode is read only on success and is reported with the Connected status and
                // with the later READY status.
                this._natMode = SslWrapper.shim_get_nat_mode(this._tunnel);
                this._vpnDevice.SetSiteStatus(this.Name, this._currentVpnGateway.Id, this._currentHost, this._currentIP, VpnSiteStatus.Connected, VpnErrorCode.None, this._natMode);
                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Connection opened with {this._currentHost} ({this._currentIP})"));
            }

            return error.VpnErrorCode;
        }

        /// <summary>
        /// Logs the logout only while a tunnel is open; it does not close the tunnel.
        /// </summary>
        public void Logout()
        {
            if (this._tunnel != 0)
            {
                Log.Info(LogExtensions.CreateCallerLog(_debugName, "Logging out from Site '" + this.Name + "'"));
            }
        }

        /// <summary>
        /// Reports Down first when sendStatus is true, and clears rule readiness even when no
        /// tunnel is open. Only then does it tear down an existing tunnel.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {


            if (sendStatus)
            {
                _natMode = null;
                this._vpnDevice.SetSiteStatus(this.Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None, null);
            }

            _tunnelRulesReady = false;

            if (this._tunnel == 0)
            {
                return;
            }

            Log.Info(LogExtensions.CreateCallerLog(_debugName, "Closing VpnTunnel from Site '" + this.Name + "'"));

            // The field is zeroed before shim_disconnect runs, so Tunnel already reads 0 during
            // and after the disconnect.
            UInt32 temp = this._tunnel;

            this._tunnel = 0;
            SslWrapper.shim_disconnect(temp);
            _natMode = null;
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            if ((addr[0] == 0x00) ||
                (addr[0] == 0x7f) ||
                (addr[0] == 0xff && addr[1] == 0xff && addr[2] == 0xff && addr[3] == 0xff) ||
                ((addr[0] & 0xf0) == 0xe0) ||
                (addr[0] == 0xa9 && addr[1] == 0xfe))
            {
                // no net, localhost, broadcast or multicast, link-local
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects ff00::/8, fe80::/10 (second byte 0x80–0xbf after fe), addresses starting with
        /// the bytes 20 01 or 20 02, the all-zero address and ::1.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            int i;

            if (addr[0] == 0xff ||
                (addr[0] == 0xfe && ((addr[1] & 0xc0) == 0x80)) ||
                (addr[0] == 0x20 && ((addr[1] == 0x01) || (addr[1] == 0x02))))
            {
                // multicast, link-local or site-local
                return false;
            }
            // i ends at the first non-zero byte, or at 16 when every byte is zero; i == 15 with a
            // last byte of 1 means ::1.
            for (i = 0; i < 16; i++)
            {
                if (addr[i] != 0)
                {
                    break;
                }
            }
            if ((i == 16) || ((i == 15) && (addr[15] == 1)))
            {
                // all-zeros or loopback
                return false;
            }

            return true;
        }

        /// <summary>
        /// The payload is the bytes after the four-byte header. The type byte is not checked here.
        /// Packets under four bytes are dropped, and unknown subtypes are ignored.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            int payloadLength;

            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }
            // With checkHeader, the 16-bit big-endian length at bytes 2–3 must equal len minus 4
            // exactly; for example bytes 00 0A need len 14. Without it the header length is
            // ignored, which is how the rebuilt fragmented packet, whose length bytes are zero,
            // gets through.
            if (checkHeader)
            {
                // Control message
                UInt16 expectedlen = (UInt16)(packet[2] << 8 | packet[3]);

                if (CTRL_MSG_HDR_SIZE + expectedlen != len)
                {
                    Log.Info(LogExtensions.CreateCallerLog(_debugName, "Invalid control packet."));
                    return;
                }
                payloadLength = expectedlen;
            }
            else
            {
                payloadLength = len - CTRL_MSG_HDR_SIZE;
            }


            byte minor = packet[1];

            switch (minor)
            {
                default:
                    break;
                // READY moves the site to Up with the same gateway, host, IP and NAT mode reported
                // at connect; the gateway id is null if no gateway is current.
                case VpnSubTypeReady:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "READY"));
                    this._vpnDevice.SetSiteStatus(this.Name, this._currentVpnGateway?.Id, this._currentHost, this._currentIP,
                        VpnSiteStatus.Up, VpnErrorCode.None, this._natMode);

                    break;

                case VpnSubTypePing:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PING"));

                    // The ping is echoed back unchanged except for the subtype byte, which is
                    // rewritten in the caller's buffer.
                    packet[1] = VpnSubTypePong;
                    SslWrapper.shim_write(this._tunnel, packet, len, 0);
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Sent PONG back"));

                    break;

                case VpnSubTypePong:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "PONG"));

                    break;

                case VpnSubTypeRulesInPlace:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "RULES"));
                    this._tunnelRulesReady = true;


                    break;

                // Payload layout: compression byte, then UTF-8 JSON. At least one data byte must
                // follow the compression byte.
                case VpnSubTypeJsonRpc:
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "JSONRPC"));

                    if (payloadLength < 2)
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Empty JSONRPC Packet."));
                        break;
                    }

                    byte compression = packet[CTRL_MSG_HDR_SIZE];
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{(int)compression}'"));

                    byte[] data = packet;

                    const int pos_off = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    // Data length is the payload minus the compression byte.
                    int len_off = payloadLength - 1;
                    int packet_offset = pos_off;
                    if (compression != Uncompressed)
                    {

                        if (compression == ZlibCompression)
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed SendTo"));

                            // Inplace unpack is not supported, and would not really
                            // save much. So, unpack to a new buffer

                            var unpacked = new byte[len_off * 64];
                            // Unpacks into a buffer 64 times the compressed size; a payload of 201
                            // bytes gives 200 compressed bytes and a 12800-byte buffer. A negative
                            // result is treated as failure, and otherwise it is the unpacked
                            // length.
                            len_off = SslWrapper.shim_unpack(compression, data, packet_offset, len_off, unpacked, unpacked.Length);
                            if (len_off < 0)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack SendTo"));

                                // Failed to decompress
                                break;
                            }

                            data = unpacked;
                            packet_offset = 0;
                        }
                        else
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                            break;
                        }
                    }

                    // The decoded text goes to the device under this site's name.
                    this._vpnDevice.SendTo(this.Name, Encoding.UTF8.GetString(data, packet_offset, len_off));

                    break;

                case VpnSubTypeRoutes:
                case VpnSubTypeExcludedRoutes:
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "ROUTES"));
                        if (!this.EntitlementBasedRouting)
                        {
                            break;
                        }

                        // An empty payload reads as uncompressed with no entries, so the update
                        // below removes every current dynamic route of that kind.
                        byte compression_r = payloadLength > 0 ? packet[CTRL_MSG_HDR_SIZE] : (byte) 0;
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Compression '{(int)compression_r}'"));

                        byte[] data_r = packet;

                        const int pos_off_r = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                        int len_off_r = payloadLength > 0
                            ? (payloadLength - CTRL_COMPRESSION_HDR_SIZE)
                            : 0;

                        int packet_offset_r = pos_off_r;
                        if (compression_r != Uncompressed)
                        {

                            if (compression_r == ZlibCompression)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got compressed routes"));

                                // Inplace unpack is not supported, and would not really
                                // save much. So, unpack to a new buffer

                                const int unpack_buf_multiplier = 64;
                                var unpacked = new byte[len_off_r * unpack_buf_multiplier];
                                len_off_r = SslWrapper.shim_unpack(compression_r, data_r, packet_offset_r, len_off_r, unpacked, unpacked.Length);
                                if (len_off_r < 0)
                                {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Failed to unpack routes"));

                                    // Failed to decompress
                                    break;
                                }

                                data_r = unpacked;
                                packet_offset_r = 0;
                            }
                            else
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Unsupported compression type"));
                                break;
                            }
                        }

                        List<string> dynamicroutes = new List<string>();
                        int pos_r = packet_offset_r;
                        int pos_r_end = len_off_r + pos_r;
                        // A truncated entry or an unknown family ends the loop, not the message:
                        // the routes parsed up to then are still applied, and any listed after it
                        // are treated as removed.
                        while (pos_r < pos_r_end)
                        {
                            if (pos_r + 2 > pos_r_end)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short route data in ROUTES message, {pos_r}/{pos_r_end}"));
                                break;
                            }

                            byte family = data_r[pos_r];
                            int prefix = data_r[pos_r + 1];
                            pos_r += 2;

                            String newroute = null;

                            // An IPv4 prefix must be 0–32; a larger prefix falls through to the
                            // illegal-family branch and stops parsing.
                            if ((family == IpRouteInet4) && (prefix < 33))
                            {
                                if ((pos_r + 4) > pos_r_end)
                                {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv4 route data in ROUTES message, {pos_r}/{pos_r_end}"));
                                    break;
                                }

                                byte[] ip = new byte[4];
                                Array.Copy(data_r, pos_r, ip, 0, 4);

                                // The entry is always consumed, but it becomes a route only when
                                // the site has an IPv4 address, the prefix is non-zero (not a
                                // default route) and the address is routable.
                                if ((this.Ip4 != null) && (prefix > 0) && IsIP4Routeable(ip))
                                {
                                    // We need Ipv4 and route is not default.
                                    IPAddress a = new IPAddress(ip);
                                    newroute = a?.ToString() + "/" + prefix.ToString();
                                }
                                pos_r += 4;
                            }
                            else if ((family == IpRouteInet6) && (prefix < 129))
                            {
                                if ((pos_r + 16) > pos_r_end)
                                {
                                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Short IPv6 route data in ROUTES message, {pos_r}/{pos_r_end}"));
                                    break;
                                }

                                byte[] ip = new byte[16];
                                Array.Copy(data_r, pos_r, ip, 0, 16);

                                // Same filtering for IPv6: the site needs Ip6, the prefix must be
                                // 1–128 and the address routable.
                                if ((this.Ip6 != null) && (prefix > 0) && IsIP6Routeable(ip))
                                {
                                    // We need Ipv6 and route is not default.
                                    IPAddress a = new IPAddress(ip);
                                    newroute = a?.ToString() + "/" + prefix.ToString();
                                }
                                pos_r += 16;

                            }
                            else
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Got illegal address family"));
                                break;
                            }

                            // Duplicates within one message are dropped, so the list passed on
                            // holds each route string once.
                            if ((newroute != null) && !dynamicroutes.Exists(x => x.Equals(newroute)))
                            {
                                dynamicroutes.Add(newroute);
                                Log.Debug("Got dynamic route: " + newroute);
                            }

                        }
                        // The subtype byte still in the packet decides which dynamic list this
                        // message updates.
                        this.UpdateDynamicRoutes(dynamicroutes, packet[1] == VpnSubTypeExcludedRoutes);
                        break;
                    }


                // The payload carries the fragment header (inner subtype, compression, bytes still
                // to come) and then data. When the last fragment arrives, the data is rebuilt as a
                // plain control packet and handled by a recursive call. Any bad fragment discards
                // the whole reassembly.
                case VpnSubTypeFragment:
                    {

                        // Payloads of 11 bytes or fewer, meaning 5 or fewer data bytes after the
                        // fragment header, are dropped and any reassembly in progress is
                        // discarded.
                        if (payloadLength <= (CTRL_FRAGMENT_HDR_SIZE + 5))
                        {
                            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too short fragment"));

                            this._fragmentPacketPos = 0;
                            this._fragmentPacket = null;
                            break;
                        }

                        // The value at bytes 6–9 counts data bytes after this fragment; adding
                        // this fragment's data gives the bytes still due from here on. With 70000
                        // bytes sent, the first fragment carries 65529 and a remainder of 4471, so
                        // 70000 is due.
                        UInt32 fragtotallen = (uint)GetUInt32(packet, 6);
                        UInt32 datalen = (UInt32)(payloadLength - CTRL_FRAGMENT_HDR_SIZE);
                        ulong fragremaining = (ulong)fragtotallen + datalen;

                        // The first fragment fixes subtype, compression and total length. The size
                        // is capped so that the total plus the 5-byte header still fits in one
                        // array.
                        if (this._fragmentPacketPos == 0)
                        {
                            if (fragremaining > (ulong)(Array.MaxLength - 5))
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Too large fragmented packet"));

                                this._fragmentPacket = null;
                                break;
                            }

                            this._fragmentSubtype = packet[4];
                            this._fragmentCompression = packet[5];
                            this._fragmentTotalLength = (UInt32)fragremaining;

                            // The buffer grows with the fragments actually received
                            this._fragmentPacket = new byte[5 + datalen];
                        }
                        else
                        {
                            // A later fragment must match the first one's subtype and compression,
                            // and its due count must equal total minus received. In the example
                            // the second fragment has 4471 due, matching 70000 − 65529.
                            if (packet[4] != this._fragmentSubtype ||
                                packet[5] != this._fragmentCompression ||
                                (ulong)(this._fragmentTotalLength - this._fragmentPacketPos) != fragremaining)
                            {
                                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Out of order fragment"));

                                this._fragmentPacketPos = 0;
                                this._fragmentPacket = null;
                                break;
                            }
                        }

                        // Covers a nonzero position with no buffer; the position is reset so the
                        // next fragment starts a new packet.
                        if (this._fragmentPacket == null)
                        {
                            Log.Info("Fragment packet buffer is unexpectedly null; resetting fragment state.");
                            this._fragmentPacketPos = 0;
                            break;
                        }

                        // The buffer at least doubles when it must grow, but never beyond the full
                        // size. With 65529 data bytes already held (buffer 65534) and another
                        // 65529 arriving, 131063 bytes are needed and the buffer grows to 131068.
                        long neededLength = 5L + this._fragmentPacketPos + datalen;
                        if (this._fragmentPacket.Length < neededLength)
                        {
                            long newLength = Math.Min(5L + this._fragmentTotalLength,
                                Math.Max(neededLength, 2L * this._fragmentPacket.Length));
                            Array.Resize(ref this._fragmentPacket, (int)newLength);
                        }

                        Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, this._fragmentPacket, 5 + this._fragmentPacketPos, datalen);
                        this._fragmentPacketPos += datalen;

                        // The completed packet gets a control type, the stored subtype and
                        // compression, and zero length bytes. It is handled with checkHeader off,
                        // so its payload length becomes total + 1, the compression byte included.
                        if (this._fragmentPacketPos == this._fragmentTotalLength)
                        {
                            this._fragmentPacket[0] = VpnTypeCtrl;
                            this._fragmentPacket[1] = this._fragmentSubtype;
                            this._fragmentPacket[2] = this._fragmentPacket[3] = 0;  /* Length, to be filled below */
                            this._fragmentPacket[4] = this._fragmentCompression;

                            // Call this function again now that we have full packet
                            this.HandleControlPacket(this._fragmentPacket, 5 + (int)this._fragmentTotalLength, checkHeader: false);

                            // State is cleared after the recursive call, so the next fragment
                            // starts a new packet.
                            this._fragmentPacketPos = 0;
                            this._fragmentPacket = null;
                        }
                    }
                    break;

                // Handled only when the site has more than one gateway, since otherwise there is
                // nothing to switch to. The payload must be 9 bytes; byte 4 is not read.
                case VpnSubTypeAppHealth:

                    if (this.Gateways?.Count > 1)
                    {
                        if (payloadLength == 9)
                        {
                            if (this._currentVpnGateway != null)
                            {
                                // Big-endian counts: bytes 5–8 give the total apps and bytes 9–12
                                // the unhealthy ones.
                                this._currentVpnGateway.AppsTotal = this.GetUInt32(packet, 5);
                                this._currentVpnGateway.AppsUnhealthy = this.GetUInt32(packet, 9);
                                this._currentVpnGateway.AppsHealthTime = DateTime.Now;

                                Log.Info(LogExtensions.CreateCallerLog(_debugName, $"[{this._currentVpnGateway.Id}] Got AppHealth {this._currentVpnGateway.AppsUnhealthy}/{this._currentVpnGateway.AppsTotal}"));
                            }
                            // If another gateway now looks healthier, the device is asked to
                            // reconnect this site, and that reconnect goes back through
                            // PickGateway.
                            if (!this.CheckAppHealth())
                            {
                                this._vpnDevice.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Bad apphealth message"));
                        }
                    }
                    break;
                case VpnSubTypeStatistics:
                    break;
            }
        }

        //Check the health, and, if enabled, attempt connecting to a new gateway if unhealthy.
        public bool CheckAppHealth()
        {
            // First pass clears health data older than 600 seconds, so stale reports no longer
            // count against a gateway.
            DateTime nowt = DateTime.Now;

            foreach (VpnGateway gw in this.Gateways ?? new List<VpnGateway>())
            {
                if (gw != null)
                {
                    if (gw.AppsHealthTime > DateTime.MinValue)
                    {
                        if (nowt.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                        {
                            Log.Info(LogExtensions.CreateCallerLog(_debugName, "Reset AppHealth for gateway with id '" + gw.Id + "'"));
                            gw.AppsTotal = 0;
                            gw.AppsUnhealthy = 0;
                            gw.AppsHealthTime = DateTime.MinValue;
                        }
                    }
                }
            }

            // Returns false when any gateway not marked dead in the last 120 seconds has fewer
            // unhealthy apps than the current one. For example, current 3 unhealthy and another at
            // 0, dead 5 minutes ago, gives false. With no current gateway every comparison is
            // false and the result is true.
            foreach (VpnGateway gw in this.Gateways ?? new List<VpnGateway>())
            {
                if (gw != null)
                {
                    if (nowt.Subtract(gw.DeadAt).TotalSeconds > 120 &&
                        gw.AppsUnhealthy < this._currentVpnGateway?.AppsUnhealthy)
                    {
                        // There is a candidate gateway with lower status than current
                        Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Unhealthy gateway detected"));

                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads four bytes big-endian starting at pos; the bytes 00 00 01 02 give 258. The caller
        /// must make sure pos + 3 is in range.
        /// </summary>
        uint GetUInt32(byte[] x, int pos)
        {
            return (((uint)x[pos]) << 24 | ((uint)x[pos + 1]) << 16 | ((uint)x[pos + 2]) << 8 | ((uint)x[pos + 3]));
        }

        /// <summary>
        /// Compares the new list with the stored one of the chosen kind. Each route that
        /// disappeared is removed from the device, and each new route missing from the static
        /// Routes is added. The new list object then replaces the stored one.
        /// </summary>
        void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            List<string> current = excluded ? this._dynamicExcludedRoutes : this._dynamicRoutes;
            foreach (string route in current)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    // old route no longer exists
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Route '" + route + "' was removed, removing from SdpProxy"));
                    // remove from proxy site
                    if (excluded)
                    {
                        this._vpnDevice.RemoveSiteExcludedRoute(this.ProxySiteId, route);
                    }
                    else
                    {
                        this._vpnDevice.RemoveSiteRoute(this.ProxySiteId, route);
                    }
                }
            }

            // Nothing is added when Routes is null, and a route already in the static Routes is
            // never added again.
            foreach (string route in routes)
            {
                if (!current.Exists(x => x.Equals(route)))
                {
                    // new route that was not on the old list
                    if ((this.Routes != null) && !this.Routes.Exists(x => x.Equals(route)))
                    {
                        // new routes that are not even on the core-site list
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Route '" + route + "' was added, updating in SdpProxy"));
                        // add the route in the proxy site
                        if (excluded)
                        {
                            this._vpnDevice.AddSiteExcludedRoute(this.ProxySiteId, route);
                        }
                        else
                        {
                            this._vpnDevice.AddSiteRoute(this.ProxySiteId, route);
                        }
                    }
                }
            }

            // The caller's list itself becomes the stored list, so the next update compares
            // against it.
            if (excluded)
            {
                this._dynamicExcludedRoutes = routes;
            }
            else
            {
                this._dynamicRoutes = routes;
            }

        }

        /// <summary>
        /// Sends msg as a JSON-RPC control message: UTF-8 bytes after a compression byte,
        /// zlib-packed when longer than 100 bytes and split into fragments when the payload exceeds
        /// 16 bits. Returns true only if every write reported its full length.
        /// </summary>
        public bool SendTo(string msg)
        {
            /* UTF-8 encoding of the string */
            byte[] data = Encoding.UTF8.GetBytes(msg);

            int len = data.Length;

            // Sized for header, compression byte and the uncompressed text; the packed output is
            // written in place at offset 5 with at most len bytes of room.
            byte[] packet = new byte[CTRL_MSG_HDR_SIZE + len + CTRL_COMPRESSION_HDR_SIZE];
            /* Length to be filled below */
            packet[0] = VpnTypeCtrl;  /* CTRL_UNCOMPRESSED */
            packet[1] = VpnSubTypeJsonRpc;
            packet[2] = packet[3] = 0;  /* Length, to be filled below */
            packet[4] = Uncompressed;  /* Compression */
            // copy data to packet
            Buffer.BlockCopy(data, 0, packet, 5, len);

            // A result of 0 or less keeps the uncompressed copy and its compression byte.
            if (len > 100)
            {
                //compress the data iff > 100 bytes
                int r = SslWrapper.shim_pack(ZlibCompression, data, len, packet, 5, len);

                if (r > 0)
                {
                    // compression was succsessful

                    len = r;            /* New length */
                    packet[4] = ZlibCompression;   /* CTRL_COMPRESSED */
                }
            }

            // From here on len counts the compression byte too. A 500-byte message packed to 120
            // bytes gives len 121, so the header length becomes 00 79 and 125 bytes are written.
            len++;          /* type-byte */

            bool sent;

            // Only DTLS is refused here, before anything is written; other protocols go on and
            // fragment only past 65535 bytes.
            if ((len + CTRL_MSG_HDR_SIZE) > TLS_RECORD_SIZE)
            {
                // Larger than max TLS record, we have to use control fragments,
                // or fail now.
                if (this._currentVpnGateway?.Protocol == "dtls")
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}"));
                    return false;
                }
            }

            // Each fragment carries up to 65529 data bytes taken after the compression byte, plus
            // the original compression value in its own header. 70000 bytes go out as 65529 with
            // 4471 remaining, then 4471 with 0 remaining.
            if (len > 65535)
            {
                sent = true;
                int pos = 0;

                len--;          /* strip the type-byte */

                byte[] newpacket = new byte[MAX_PACKET_SIZE];
                while (pos < len)
                {
                    newpacket[0] = VpnTypeCtrl;
                    newpacket[1] = VpnSubTypeFragment;
                    int fragment_len = len - pos;
                    if (fragment_len > MAX_FRAGMENT_DATA_LEN)
                    {
                        fragment_len = MAX_FRAGMENT_DATA_LEN;
                    }
                    // Payload length is the data plus the 6-byte fragment header, at most 65535,
                    // written big-endian.
                    newpacket[2] = (byte)((fragment_len + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    newpacket[3] = (byte)((fragment_len + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    newpacket[4] = VpnSubTypeJsonRpc;
                    newpacket[5] = packet[4];
                    // Counts the data bytes after this fragment, which the receiver adds to this
                    // fragment's data to check the order.
                    int remain = len - pos - fragment_len;
                    newpacket[6] = (byte)((remain >> 24) & 0xff);
                    newpacket[7] = (byte)((remain >> 16) & 0xff);
                    newpacket[8] = (byte)((remain >> 8) & 0xff);
                    newpacket[9] = (byte)((remain) & 0xff);
                    Array.Copy(packet, 5 + pos, newpacket, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragment_len);
                    // Stops at the first short write and returns false; fragments already sent
                    // stay sent.
                    if (SslWrapper.shim_write(this._tunnel, newpacket, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragment_len, 0) != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragment_len)
                    {
                        sent = false;
                        break;
                    }
                    pos += fragment_len;
                }
            }
            else
            {
                // Big-endian payload length, compression byte included, then the whole packet in
                // one write.
                packet[2] = (byte)(len / 256);
                packet[3] = (byte)(len % 256);
                sent = SslWrapper.shim_write(this._tunnel, packet, CTRL_MSG_HDR_SIZE + len, 0) == CTRL_MSG_HDR_SIZE + len;
            }

            return sent;
        }
    }
}
