using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    /// <summary>
    /// SHA-256 of the UTF-8 text, in lower-case hex.
    /// </summary>
    public static string ComputeSha256Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The SHA-256 of the certificate's DER, in lower-case hex, for a certificate given as Base64
    /// of its PEM text (or as PEM text).
    /// </summary>
    public static string GetSha256ThumbprintLower(this string certificate)
    {
        var pem = certificate.Contains("-----BEGIN", StringComparison.Ordinal)
            ? certificate
            : Encoding.ASCII.GetString(Convert.FromBase64String(certificate));
        using var x509 = X509Certificate2.CreateFromPem(pem);
        return Convert.ToHexStringLower(SHA256.HashData(x509.RawData));
    }
}

/// <summary>
/// Keys that verify test licences, accepted only close to their expiry. None is given.
/// </summary>
public static class LicensePublicKeys
{
    public static readonly IReadOnlyList<string> LicenseTestPublicKeys = [];
}
