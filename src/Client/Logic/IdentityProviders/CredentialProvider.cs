using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Signs in with a user name and password; they are kept in secure storage, not with the profile.
/// </summary>
public class CredentialProvider : IdentityProvider, IRememberMe
{
    public const string TypeName = "Credentials";

    public override string Type => TypeName;

    [JsonIgnore]
    public Credentials? Credentials { get; set; }

    public bool RememberMe { get; set; }

    public override void DiscardToken(bool clearCredentials = true)
    {
        if (clearCredentials)
        {
            Credentials = null;
        }
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.Username = Credentials?.Username;
        contract.Password = Credentials?.Password;
        return contract;
    }
}

/// <summary>
/// Signs in through the identity provider's web page; the response it gives is sent once.
/// </summary>
public class SamlProvider : IdentityProvider
{
    public const string TypeName = "Saml";

    public override string Type => TypeName;

    public override bool RequireUiAction => true;

    [JsonIgnore]
    public string? SamlResponse { get; set; }

    public override void DiscardToken(bool clearCredentials = true)
    {
        SamlResponse = null;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SamlResponse = SamlResponse;
        return contract;
    }
}
