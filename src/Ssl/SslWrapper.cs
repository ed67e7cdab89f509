/*
 * Binds the native shim library through P/Invoke and wraps the few calls that need managed help.
 * shim_connect packs its arguments into the sequential ConnectArgs and SpaArgs structs passed by
 * reference, and shim_get_nat_mode turns a returned char pointer into a managed string. Connection
 * calls return or take a uint handle that SslSocket treats as absent when 0. A handle's error is
 * read back through shim_get_last_error into VpnDriverError.
 */
using System;
using System.Runtime.InteropServices;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    /// <summary>
    /// This is the bare library name; the runtime adds the platform prefix and suffix when probing.
    /// </summary>
    private const string DLLNAME = "shim";

    /// <see cref="ConnectArgs"/>
    [DllImport(DLLNAME, EntryPoint = "shim_connect")]
    public static extern uint shim_connect_native(ref ConnectArgs args, ref SpaArgs spa, out VpnDriverError vpnDriverError);
    [DllImport(DLLNAME, EntryPoint = "shim_disconnect")]
    public static extern void shim_disconnect(uint handle);
    [DllImport(DLLNAME, EntryPoint = "shim_get_last_error")]
    public static extern void shim_get_last_error(uint handle, out VpnDriverError error);
    /// <summary>
    /// Kept private so callers go through shim_get_nat_mode, which handles a null pointer.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_get_nat_mode")]
    private static extern IntPtr shim_get_nat_mode_native(uint handle);
    [DllImport(DLLNAME, EntryPoint = "shim_fd_read")]
    public static extern int shim_fd_read(int fd, byte[] buf, int len, int timeout);
    [DllImport(DLLNAME, EntryPoint = "shim_read")]
    public static extern int shim_read(uint handle, byte[] buf, int len, int timeout);
    [DllImport(DLLNAME, EntryPoint = "shim_write")]
    public static extern int shim_write(uint handle, byte[] buf, int len, int timeout);
    /// <summary>
    /// For string returns the marshaler copies the native char* and then frees it with the
    /// CoTaskMem allocator; shim_get_nat_mode avoids this by returning IntPtr.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_pkcs12_create")]
    public static extern string shim_pkcs12_create(string clientCertificate, string clientPrivateKey);
    [DllImport(DLLNAME, EntryPoint = "shim_rsa_keygen")]
    public static extern string shim_rsa_keygen(int keySize);
    /// <summary>
    /// If the native side keeps the function pointer, the caller must keep the delegate referenced
    /// for as long as it may be called, or the garbage collector can reclaim it.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_set_log_callback")]
    public static extern void shim_set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)]LogCallback callbackPointer, ShimLogLevel logLevel);

    [DllImport(DLLNAME, EntryPoint = "shim_set_protect_callback")]
    public static extern void shim_set_protect_callback([MarshalAs(UnmanagedType.FunctionPtr)]ProtectSocketCallback callbackPointer);
    [DllImport(DLLNAME, EntryPoint = "shim_set_network_handle_callback")]
    public static extern void shim_set_network_handle_callback([MarshalAs(UnmanagedType.FunctionPtr)]NetworkHandleCallback callbackPointer);

    [DllImport(DLLNAME, EntryPoint = "shim_get_ssl_version")]
    public static extern string shim_get_ssl_version();
    [DllImport(DLLNAME, EntryPoint = "shim_read_packet")]
    public static extern int shim_read_packet(uint handle, byte[] buf, int len, int timeout);
    /// <summary>
    /// shim_unpack takes a start offset into inbuf and shim_pack one into outbuf; the int result is
    /// passed back unchanged.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_unpack")]
    public static extern int shim_unpack(byte compressionAlgorithm, byte[] inbuf, int inpos, int inlen, byte[] outbuf, int outlen);
    [DllImport(DLLNAME, EntryPoint = "shim_pack")]
    public static extern int shim_pack(byte compressionAlgorithm, byte[] inbuf, int inlen, byte[] outbuf, int outpos, int outlen);
    [DllImport(DLLNAME, EntryPoint = "shim_log_device")]
    public static extern void shim_log_device(string msg);

    [DllImport(DLLNAME, EntryPoint = "shim_mum_enable")]
    public static extern ShimMumResult shim_mum_enable();
    [DllImport(DLLNAME, EntryPoint = "shim_mum_add_mapping")]
    public static extern int shim_mum_add_mapping(string ip);
    [DllImport(DLLNAME, EntryPoint = "shim_mum_remove_mapping")]
    public static extern int shim_mum_remove_mapping();
    /// <summary>
    /// The IntPtr context returned here goes to the request and reply calls and finally to
    /// shim_dns_rewrite_destroy.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_create")]
    public static extern IntPtr shim_dns_rewrite_create(string dns_servers, string search_domains);
    [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_request")]
    public static extern void shim_dns_rewrite_request(IntPtr ctx, byte[] pkt, int pktlen);
    [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_reply")]
    public static extern void shim_dns_rewrite_reply(IntPtr ctx, byte[] pkt, int pktlen);
    [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_destroy")]
    public static extern void shim_dns_rewrite_destroy(IntPtr ctx);

    public static uint shim_connect(string id, string hostname, string ip, int port, int timeout, bool tunnel, bool dtls, bool quic, string clientP12, string caCertificate,
        string spaMode, string spaName, string spaKey, string overrideSrcIp, string clientVersion, string connectionBrokers, out VpnDriverError vpnDriverError)
    {
        ConnectArgs connect_args;
        connect_args.id = id;
        connect_args.hostname = hostname;
        connect_args.ip = ip;
        connect_args.port = port;
        connect_args.timeout = timeout;
        connect_args.tunnel = tunnel;
        connect_args.dtls = dtls;
        connect_args.quic = quic;
        // Every call sends no_crl as false.
        connect_args.no_crl = false;
        // A null client certificate becomes an empty string; other null strings reach the native
        // side as null pointers.
        connect_args.p12 = clientP12 ?? string.Empty;
        connect_args.ca = caCertificate;
        connect_args.realip = overrideSrcIp;
        connect_args.clientVersion = clientVersion;
        connect_args.connectionBrokers = connectionBrokers;
        SpaArgs spa;
        spa.mode = spaMode;
        spa.name = spaName;
        spa.key = spaKey;

        // Handle 0 means failure, with the reason in vpnDriverError.
        return shim_connect_native(ref connect_args, ref spa, out vpnDriverError);
    }

    public static string shim_get_nat_mode(uint handle)
    {
        var natMode = shim_get_nat_mode_native(handle);
        // A null pointer maps to null; otherwise the ANSI string is copied and the native memory
        // is left to the library.
        return natMode == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(natMode);
    }

    /// <summary>
    /// The sequential layout must match the native struct field for field; reordering or adding
    /// fields here breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ConnectArgs
    {
        /// <summary>
        /// LPStr fields are marshaled as ANSI char pointers that live only for the duration of the
        /// call.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string id; /* Used for debugging to show host in logs */
        [MarshalAs(UnmanagedType.LPStr)]
        public string hostname; /* Value for CONNECT HTTP/1.1 header */
        [MarshalAs(UnmanagedType.LPStr)]
        public string ip; /* Given by API or DNS-server, SSL_connect address */
        [MarshalAs(UnmanagedType.I4)]
        public int port;
        [MarshalAs(UnmanagedType.I4)]
        public int timeout;
        /// <summary>
        /// Bool fields are 4-byte integers on the native side.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool tunnel; /* Force tunnel, overriding server validation */
        [MarshalAs(UnmanagedType.Bool)]
        public bool dtls; /* OpenSSL DTLS or WolfSSL UDP */
        [MarshalAs(UnmanagedType.Bool)]
        public bool quic; /* QUIC */
        [MarshalAs(UnmanagedType.Bool)]
        public bool no_crl;
        [MarshalAs(UnmanagedType.LPStr)]
        public string p12; /* Merged client private key and certificate in PKCS12 format, encoded in Base64 */
        [MarshalAs(UnmanagedType.LPStr)]
        public string ca; /* Server's CA PEM format, encoded in Base64 */
        /// <summary>
        /// Set from the overrideSrcIp argument.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string realip;
        [MarshalAs(UnmanagedType.LPStr)]
        public string clientVersion;
        [MarshalAs(UnmanagedType.LPStr)]
        public string connectionBrokers;
    }

    /// <summary>
    /// The same layout rule as ConnectArgs applies; SslSocket sets mode to "none" or "udp-tcp".
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SpaArgs
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string mode;
        [MarshalAs(UnmanagedType.LPStr)]
        public string name;
        [MarshalAs(UnmanagedType.LPStr)]
        public string key;
    }

    /// <summary>
    /// 0 is success, and negative values name failure cases.
    /// </summary>
    public enum ShimMumResult
    {
        OK = 0,
        NO_SYSTEM_DIR = -1,
        NO_DLL = -2,
        BAD_DLL = -3,
        FILTER_INIT = -4,
        UNKNOWN = -99,
    }

    /// <summary>
    /// StdCall is declared for all three callbacks, and the native side must call them that way.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void LogCallback(string output);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int ProtectSocketCallback(int fd);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate long NetworkHandleCallback();

    public enum ShimLogLevel
    {
        /// <summary>
        /// NoLog is -1, and there is no level 0.
        /// </summary>
        NoLog = -1,
        Level1 = 1,
        Level2 = 2,
    }
}
