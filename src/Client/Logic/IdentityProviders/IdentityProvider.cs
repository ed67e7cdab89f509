using System.Text.Json.Serialization;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// How a profile signs in. Stored with its profile, so each kind is listed for the JSON.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(CertificateIdentityProvider), "certificate")]
public abstract class IdentityProvider
{
    public string? Name { get; set; }
}
