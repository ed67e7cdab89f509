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

    /// <summary>
    /// A new key of the authenticator as PEM, encrypted with the PIN when one is given.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_fido2_make_key")]
    public static extern string? shim_fido2_make_key(string? pin);

    /// <summary>
    /// The challenge signed with the key that the PIN opens, with the public key when asked; null
    /// when the PIN does not open it.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_fido2_sign")]
    public static extern string? shim_fido2_sign(string keyPem, string? pin, string challenge, bool withPublicKey);

    [DllImport(DLLNAME, EntryPoint = "shim_fido2_set_log_callback")]
    public static extern void shim_fido2_set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallback callbackPointer, Fido2ShimLogLevel logLevel);
}
