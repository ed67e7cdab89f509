using Shared.Client.Resources;
using Shared.Ssl.Exceptions;

namespace Shared.Vpn;

/// <summary>
/// Errors the native shim reports. None and Ok are one success value.
/// </summary>
public enum VpnErrorCode
{
    None = 0,
    Ok = None,
    GenericError = 1,
    BadCACertificate = 2,
    BadClientCertificate = 3,
    BadServerCertificate = 4,
    ServerNameError = 5,
    CrlMissing = 6,
    CrlCertRevoked = 7
}

public static class VpnErrorCodeExtensions
{
    /// <summary>
    /// Certificate failures become CertificateInvalidException (InvalidCa for a CA that does not
    /// verify the server), anything else a failed connection.
    /// </summary>
    public static Exception ToException(this VpnErrorCode code)
    {
        return code switch
        {
            VpnErrorCode.BadCACertificate => new CertificateInvalidException(true),
            VpnErrorCode.BadClientCertificate or VpnErrorCode.BadServerCertificate or VpnErrorCode.ServerNameError
                or VpnErrorCode.CrlMissing or VpnErrorCode.CrlCertRevoked => new CertificateInvalidException(false),
            _ => new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"))
        };
    }
}
