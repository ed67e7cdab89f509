using System.Runtime.InteropServices;

namespace Shared.Proxy;

/// <summary>
/// P/Invoke bindings to the native sdp proxy, in the "shim" library: a local HTTP proxy with its PAC
/// server that sends the sites' traffic through their tunnels and hands their control packets up.
/// </summary>
public static class SdpProxyWrapper
{
    private const string DLLNAME = "shim";

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProxyLogCallback(string message, int level);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProxyErrorCallback(string message, nint param);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProxyPacCallback(string? url);

    /// <summary>
    /// One whole control packet (0xfa ...) of the gateway's tunnel.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void VpnCtrlCallback(long id, nint buf, int len, nint param);

    /// <summary>
    /// The gateway's tunnel closed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void VpnCloseCallback(long id, nint param);

    [DllImport(DLLNAME)] public static extern nint sdp_proxy_new();
    [DllImport(DLLNAME)] public static extern void sdp_proxy_set_listen_host(nint proxy, string host);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_set_pac_listen_host(nint proxy, string host);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_set_listen_port_range(nint proxy, ushort port, sbyte count);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_set_pac_listen_port_range(nint proxy, ushort port, sbyte count);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_set_logcallback(nint proxy, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyLogCallback callback, int level);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_set_errorcallback(nint proxy, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyErrorCallback callback, nint param);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_set_paccallback(nint proxy, [MarshalAs(UnmanagedType.FunctionPtr)] ProxyPacCallback callback);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_set_current_pac_script(nint proxy, string script);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_update_current_pac_script(nint proxy, string script);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_set_default_proxy(nint proxy, string hostPort);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_add_noproxy_regexp(nint proxy, string regexp);
    [DllImport(DLLNAME)] public static extern int sdp_proxy_run(nint proxy);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_stop(nint proxy);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_free(nint proxy);

    [DllImport(DLLNAME)]
    public static extern long sdp_proxy_add_gateway(nint proxy, string name, string ip4, string ip6, uint tunnel,
        [MarshalAs(UnmanagedType.FunctionPtr)] VpnCtrlCallback ctrlCallback, nint ctrlParam,
        [MarshalAs(UnmanagedType.FunctionPtr)] VpnCloseCallback closeCallback, nint closeParam);

    [DllImport(DLLNAME)] public static extern void sdp_proxy_del_gateway(nint proxy, long id);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_reset(nint proxy);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_add_route(nint proxy, string ip, string prefix, long id);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_del_route(nint proxy, string ip, string prefix, long id);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_add_excluded_route(nint proxy, string ip, string prefix, long id);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_del_excluded_route(nint proxy, string ip, string prefix, long id);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_add_dns_server(nint proxy, string ip);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_add_dns_search_domain(nint proxy, string domain);
    [DllImport(DLLNAME)] public static extern void sdp_proxy_setup_dns_rewriter(nint proxy, string dnsServers, string specialEntries);
}
