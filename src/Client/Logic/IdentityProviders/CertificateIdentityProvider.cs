using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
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

        (contract.Certificate, contract.SignedAt, contract.Signature) = Sign(contract.DeviceId, SecureCertificate.Pin?.ToString());
        return contract;
    }

    /// <summary>
    /// A remedy's proof with the certificate of the sign-in: {certificate, signed_at, signature} of
    /// "PROVIDER|CLAIM_SUFFIX|SIGNED_AT", opened with the PIN given or the one kept.
    /// </summary>
    public string SignedData(string? claimSuffix, string? pin)
    {
        var (certificate, signedAt, signature) = Sign(claimSuffix, pin ?? SecureCertificate?.Pin?.ToString());
        return new JsonObject { ["certificate"] = certificate, ["signed_at"] = signedAt, ["signature"] = signature }.ToJsonString();
    }

    private (string Certificate, long SignedAt, string Signature) Sign(string? subject, string? pin)
    {
        using var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(
            (SecureCertificate ?? throw new ErrorMessageException(DisplayMessages.NoAuthenticationCertificate)).Base64EncodedPkcs12), pin);
        using var key = certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA key.");
        var signedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return (Convert.ToBase64String(certificate.RawData), signedAt, Convert.ToBase64String(key.SignData(
            Encoding.UTF8.GetBytes($"{Name}|{subject}|{signedAt}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }
}
