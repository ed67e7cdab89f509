using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

public class CertificateIdentityProvider : IdentityProvider
{
    public const string TypeName = "Certificate";

    public override string Type => TypeName;

    /// <summary>
    /// The certificate chosen at sign-in; it is not stored with the profile.
    /// </summary>
    [JsonIgnore]
    public SecureCertificate? SecureCertificate { get; set; }

    /// <summary>
    /// Shows the certificate and signs "PROVIDER|DEVICE|SIGNED_AT" with its key, which its PIN opens.
    /// </summary>
    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        if (SecureCertificate == null)
        {
            return contract;
        }

        using var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(SecureCertificate.Base64EncodedPkcs12),
            SecureCertificate.Pin?.ToString());
        using var key = certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA key.");
        contract.Certificate = Convert.ToBase64String(certificate.RawData);
        contract.SignedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        contract.Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes($"{Name}|{contract.DeviceId}|{contract.SignedAt}"),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return contract;
    }
}
