using System.Runtime.InteropServices;

namespace Shared.FIDO2;

/// <summary>
/// P/Invoke bindings to the FIDO2 part of the native shim.
/// </summary>
public static class Fido2Wrapper
{
    private const string DLLNAME = "shim";

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void LogCallback(string output);

    public enum Fido2ShimLogLevel
    {
        NoLog = -1,
        Level1 = 1,
        Level2 = 2,
    }

    [DllImport(DLLNAME, EntryPoint = "shim_fido2_set_log_callback")]
    public static extern void shim_fido2_set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallback callbackPointer, Fido2ShimLogLevel logLevel);
}
