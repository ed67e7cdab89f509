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
    /// The provider of the kind the controller names; an unknown kind signs in with credentials.
    /// </summary>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        IdentityProvider provider = contract.Type switch
        {
            SamlProvider.TypeName => new SamlProvider(),
            CertificateIdentityProvider.TypeName => new CertificateIdentityProvider(),
            _ => new CredentialProvider()
        };
        provider.Name = contract.Name;
        provider.Id = contract.Id;
        return provider;
    }

    public override string ToString() => $"{Type} '{Name}'";
}
