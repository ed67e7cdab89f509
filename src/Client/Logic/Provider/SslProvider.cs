using System.Security.Cryptography;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.Exceptions;
using Shared.Client.Types.RsaKey;
using Shared.Ssl;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Keys and PKCS#12 from the native library: shim_rsa_keygen gives the private key as PEM, and
/// shim_pkcs12_create joins it with the signed certificate (Base64 PEM) into Base64 PKCS#12.
/// </summary>
public class SslProvider : ISslProvider
{
    private const int KeySize = 2048;

    public RsaKeyPair GenerateKeyPair()
    {
        var privateKey = SslWrapper.shim_rsa_keygen(KeySize) ?? throw new RsaKeyGenerationException("No key pair was made.");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKey);
        return new RsaKeyPair(rsa.ExportSubjectPublicKeyInfoPem(), privateKey);
    }

    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate)
    {
        return SslWrapper.shim_pkcs12_create(signedCertificate, keyPair.PrivateKey)
               ?? throw new RsaKeyGenerationException("The certificate does not fit the key.");
    }
}
