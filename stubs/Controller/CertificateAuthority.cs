/*
 * Keeps a self-signed RSA CA as a PEM certificate and key in a directory, creating both on first
 * use, and issues one-year certificates under it: a loopback TLS server certificate, client
 * certificates for supplied public keys, and password-protected PKCS#12 user certificates. Each
 * issued certificate gets a random 16-byte serial with its top bit cleared, so it stays positive,
 * and starts one day back. A user certificate is accepted only if a chain builds to this CA alone,
 * without revocation checks.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ControllerStandIn;

/// <summary>
/// A self-made CA kept in files: it signs the server's certificate, the clients' certificates and,
/// with its key, the tokens.
/// </summary>
public sealed class CertificateAuthority : IDisposable
{
    private CertificateAuthority(X509Certificate2 certificate, RSA key)
    {
        Certificate = certificate;
        Key = key;
    }

    public X509Certificate2 Certificate { get; }

    public RSA Key { get; }

    /// <summary>
    /// Base64 of the PEM text, as the client takes a CA.
    /// </summary>
    public string Base64Pem => Convert.ToBase64String(Encoding.ASCII.GetBytes(Certificate.ExportCertificatePem()));

    public string Fingerprint => Convert.ToHexStringLower(SHA256.HashData(Certificate.RawData));

    public static CertificateAuthority LoadOrCreate(string directory, string name)
    {
        Directory.CreateDirectory(directory);
        var certificatePath = Path.Combine(directory, name + ".pem");
        var keyPath = Path.Combine(directory, name + ".key");
        var key = RSA.Create(2048);
        if (File.Exists(certificatePath) && File.Exists(keyPath))
        {
            key.ImportFromPem(File.ReadAllText(keyPath));
            return new CertificateAuthority(X509Certificate2.CreateFromPem(File.ReadAllText(certificatePath)), key);
        }

        var request = new CertificateRequest($"CN=Stand-in Controller {name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllText(certificatePath, certificate.ExportCertificatePem());
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        return new CertificateAuthority(X509CertificateLoader.LoadCertificate(certificate.RawData), key);
    }

    /// <summary>
    /// A TLS server certificate for localhost and 127.0.0.1, with its key.
    /// </summary>
    public X509Certificate2 IssueServerCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = Issue(request, DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// Signs a client's public key (PEM) for the distinguished name; the certificate as PEM.
    /// </summary>
    public string IssueClientCertificate(string publicKeyPem, string distinguishedName)
    {
        using var key = RSA.Create();
        key.ImportFromPem(publicKeyPem);
        var request = new CertificateRequest(distinguishedName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        using var certificate = Issue(request, DateTimeOffset.UtcNow.AddYears(1));
        return certificate.ExportCertificatePem();
    }

    /// <summary>
    /// A user's authentication certificate with its key, as PKCS#12 protected by the password.
    /// </summary>
    public byte[] IssueUserPkcs12(string username, string password)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={username}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        using var certificate = Issue(request, DateTimeOffset.UtcNow.AddYears(1));
        using var withKey = certificate.CopyWithPrivateKey(key);
        return withKey.Export(X509ContentType.Pkcs12, password);
    }

    /// <summary>
    /// The user named by a certificate (Base64 DER) that this CA issued, and its public key; else null.
    /// </summary>
    public (string User, RSA Key)? CheckUserCertificate(string? base64Der)
    {
        try
        {
            var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64Der ?? ""));
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(Certificate);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(certificate) && certificate.GetRSAPublicKey() is { } key
                ? (certificate.GetNameInfo(X509NameType.SimpleName, false), key)
                : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
    }

    private X509Certificate2 Issue(CertificateRequest request, DateTimeOffset notAfter)
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        return request.Create(Certificate.SubjectName, X509SignatureGenerator.CreateForRSA(Key, RSASignaturePadding.Pkcs1),
            DateTimeOffset.UtcNow.AddDays(-1), notAfter, serial);
    }

    public void Dispose()
    {
        Certificate.Dispose();
        Key.Dispose();
    }
}
