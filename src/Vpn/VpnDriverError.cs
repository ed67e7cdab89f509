using System.Runtime.InteropServices;

namespace Shared.Vpn;

/// <summary>
/// Filled by the native shim: an int code followed by a NUL-terminated text of at most 255 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Message;

    public string ToLogString() => $"Error '{VpnErrorCode}': '{Message}'";
}
