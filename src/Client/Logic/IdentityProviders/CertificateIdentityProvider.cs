using System.Text.Json.Serialization;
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
}
