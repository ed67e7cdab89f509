using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// How a profile signs in. Stored with its profile, so each kind is listed for the JSON.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(CredentialProvider), "credentials")]
[JsonDerivedType(typeof(SamlProvider), "saml")]
[JsonDerivedType(typeof(CertificateIdentityProvider), "certificate")]
[JsonDerivedType(typeof(UnsupportedIdentityProvider), "unsupported")]
public abstract class IdentityProvider
{
    public string? Name { get; set; }

    public Guid Id { get; set; }

    /// <summary>
    /// The kind's name on the controller.
    /// </summary>
    [JsonIgnore]
    public abstract string Type { get; }

    /// <summary>
    /// Renewing its sign-in needs the user, as a web sign-in does.
    /// </summary>
    [JsonIgnore]
    public virtual bool RequireUiAction => false;

    /// <summary>
    /// Forgets what the last sign-in used; with clearCredentials also what the user entered.
    /// </summary>
    public virtual void DiscardToken(bool clearCredentials = true)
    {
    }

    /// <summary>
    /// What sign-in sends for this provider from this device.
    /// </summary>
    public virtual LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract
        {
            ProviderName = Name,
            DeviceId = deviceInfo.DeviceId,
            Hostname = deviceInfo.Hostname,
            Os = deviceInfo.Os,
            OsVersion = deviceInfo.OsVersion,
            ClientVersion = deviceInfo.ClientVersion
        };
    }

    /// <summary>
    /// The provider of the kind the controller names; no sign-in is known for an unknown kind.
    /// </summary>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        IdentityProvider provider = contract.Type switch
        {
            CredentialProvider.TypeName or null => new CredentialProvider(),
            SamlProvider.TypeName => new SamlProvider(),
            CertificateIdentityProvider.TypeName => new CertificateIdentityProvider(),
            var type => new UnsupportedIdentityProvider { ControllerType = type }
        };
        provider.Name = contract.Name;
        provider.Id = contract.Id;
        return provider;
    }

    public override string ToString() => $"{Type} '{Name}'";
}

/// <summary>
/// A kind of provider that this client has no sign-in for.
/// </summary>
public class UnsupportedIdentityProvider : IdentityProvider
{
    public string ControllerType { get; set; } = "";

    public override string Type => ControllerType;
}
