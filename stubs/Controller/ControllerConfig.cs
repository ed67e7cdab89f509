using System.Text.Json.Nodes;

namespace ControllerStandIn;

/// <summary>
/// The stand-in's users, identity providers and sites, read from a JSON file (names as here, in
/// any case).
/// </summary>
public class ControllerConfig
{
    public int Port { get; set; } = 8443;

    /// <summary>
    /// Keeps the CA (and the next CA) across starts, so profile links stay valid.
    /// </summary>
    public string DataDirectory { get; set; } = "controller-data";

    /// <summary>
    /// Offer a next CA at /certificate-authority/ca/next.
    /// </summary>
    public bool NextCa { get; set; }

    /// <summary>
    /// Serve TLS with a certificate from the next CA, as a controller that moved to it.
    /// </summary>
    public bool ServeWithNextCa { get; set; }

    public int ClaimsTokenLifetimeSeconds { get; set; } = 3600;
    public int EntitlementTokenLifetimeSeconds { get; set; } = 3600;
    public int InactivityTimeoutMinutes { get; set; }

    /// <summary>
    /// More distinct users than this are refused at authorization (402).
    /// </summary>
    public int LicensedUsers { get; set; } = 100;

    public List<IdentityProviderConfig> IdentityProviders { get; set; } = [];
    public List<UserConfig> Users { get; set; } = [];

    /// <summary>
    /// Each site as its entitlement token carries it (snake_case), with at least "name".
    /// </summary>
    public List<JsonObject> Sites { get; set; } = [];

    /// <summary>
    /// Client settings sent with the entitlements (snake_case, as the client reads them).
    /// </summary>
    public JsonObject? ClientSettings { get; set; }

    /// <summary>
    /// The collective's profile configuration, as the authorization answer carries it
    /// ({controlled_by_admin, force, silent, profiles: [{name, controller_url, identity_provider_name,
    /// ca_fingerprint, grouping}]}).
    /// </summary>
    public JsonObject? ProfileSettings { get; set; }

    public string? MessageOfTheDay { get; set; }

    /// <summary>
    /// A DNS suffix of the machine's resolver that marks a trusted network: the client suspends there.
    /// </summary>
    public string? TrustedNetworkCheckDnsSuffix { get; set; }

    /// <summary>
    /// The client update offered in the authorization answer: this file, served over plain HTTP on a
    /// loopback port of its own (a missing file answers 404). Forced, the client starts it by itself.
    /// </summary>
    public string? ClientUpdateFile { get; set; }
    public bool ForceClientUpdate { get; set; }

    /// <summary>
    /// Device scripts by name: sign-in asks the client to run them, with their checksums. No Verified
    /// DNS Names token comes with them.
    /// </summary>
    public Dictionary<string, string> DeviceScripts { get; set; } = [];
}

public class IdentityProviderConfig
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Type { get; set; } = "Credentials";
}

public class UserConfig
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string IdentityProvider { get; set; } = "";
    public List<string> Sites { get; set; } = [];

    /// <summary>
    /// Base32 TOTP secret: the user on-boards each device with a one-time password.
    /// </summary>
    public string? OtpSecret { get; set; }

    /// <summary>
    /// How the second factor is asked for: "Totp" (the code of the secret), "Radius" (the same
    /// code, answering a challenge's state), "Push" (approved with "approve USER" on the
    /// stand-in's standard input) or "Fido2" (a security key signs a challenge; the first enrols).
    /// </summary>
    public string Mfa { get; set; } = "Totp";

    /// <summary>
    /// Days until the password expires: the sign-in's answer warns of it.
    /// </summary>
    public int? PasswordExpiresInDays { get; set; }

    /// <summary>
    /// The claims token is renewed only by signing in again with the second factor: the refresh
    /// gives no new token, and every sign-in without the code asks for it.
    /// </summary>
    public bool RenewalNeedsMfa { get; set; }
}
