using System.Text.Json.Nodes;
using ControllerStandIn;

namespace Client.Tests;

/// <summary>
/// The controller stand-in on a free loopback port, with one provider, two users and two sites.
/// </summary>
public static class ControllerHost
{
    public const string Provider = "local";

    public static ControllerConfig Config(string dataDirectory, Action<ControllerConfig>? change = null)
    {
        // Only bob has an OTP secret; ControllerLinkTests expects his password-only sign-in to
        // answer OtpRequired. No user is entitled to site-b.
        var config = new ControllerConfig
        {
            Port = 0,
            DataDirectory = dataDirectory,
            IdentityProviders = [new IdentityProviderConfig { Name = Provider }],
            Users =
            [
                new UserConfig { Username = "alice", Password = "alice-password", IdentityProvider = Provider, Sites = ["site-a"] },
                new UserConfig { Username = "bob", Password = "bob-password", IdentityProvider = Provider, Sites = ["site-a"], OtpSecret = "JBFHX9CSUMMI2IFV" }
            ],
            Sites =
            [
                new JsonObject { ["name"] = "site-a", ["id"] = "site-a", ["routes"] = new JsonArray("10.10.0.0/16") },
                new JsonObject { ["name"] = "site-b", ["id"] = "site-b", ["routes"] = new JsonArray("10.20.0.0/16") }
            ]
        };
        // The change runs last, so it can override any of these values, as tests do with
        // LicensedUsers, ClientSettings and site-a's gateways.
        change?.Invoke(config);
        return config;
    }

    public static Task<ControllerServer> StartAsync(string dataDirectory, Action<ControllerConfig>? change = null) =>
        ControllerServer.StartAsync(Config(dataDirectory, change));
}
