/*
 * Signs a user in through the UI against a controller whose site-a has a gateway, then has the
 * gateway push remedy requests. These appear as UI actions told apart by their Details Kind. The
 * tests check that each answer goes through the controller and that the claim suffix it grants
 * shows up in the gateway's claims. The remaining tests cover token renewal, the collective's
 * profile configuration, the message of the day and the password-expiry warning. The controller
 * data directory is per test instance and removed on Dispose.
 */
using System.Text.Json.Nodes;
using ControllerStandIn;
using GatewayStandIn;
using Shared.Client.Resources;

namespace Client.Tests;

/// <summary>
/// What a gateway asks of the user for access, answered from the UI: the answer goes to the
/// controller, whose new claims token reaches the gateway.
/// </summary>
public sealed class RemedyTests : IDisposable
{
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;

    public void Dispose() => Directory.Delete(_controllerData, true);

    /// <summary>
    /// Remedy actions are matched on Details.Kind, not on the top-level Kind that Kinds reads; the
    /// result is null when no such action is pending.
    /// </summary>
    private static JsonNode? Remedy(JsonNode state, string kind) =>
        state["Actions"]!.AsArray().FirstOrDefault(action => (string?)action!["Details"]!["Kind"] == kind);

    /// <summary>
    /// A gateway for site-a, the controller and a UI with the provider's profile.
    /// </summary>
    private async Task<(GatewayServer, ControllerServer, AppHost, UiClient)> StartAsync(Action<ControllerConfig> change,
        string provider = ControllerHost.Provider, string loginKind = "CredentialsLoginAction")
    {
        // The gateway starts first, so its port can be written into the first site's gateway list.
        var gateway = GatewayServer.Start(_controllerData);
        var controller = await ControllerHost.StartAsync(_controllerData, c =>
        {
            change(c);
            c.Sites[0]["gateways"] = new JsonArray(new JsonObject
            {
                ["name"] = "gateway-a", ["host"] = $"127.0.0.1:{gateway.Port}", ["vpn_protocol"] = "Tcp", ["weight"] = 100
            });
        });
        var host = new AppHost();
        // Every certificate file the controller has is copied into the client's certificates
        // directory, so a certificate user finds its file.
        Directory.CreateDirectory(Path.Combine(host.DataDirectory, "certificates"));
        foreach (var certificate in Directory.EnumerateFiles(controller.CertificatesDirectory))
        {
            File.Copy(certificate, Path.Combine(host.DataDirectory, "certificates", Path.GetFileName(certificate)));
        }

        // loginKind is the sign-in action the UI waits for once the profile is set, for example
        // CertificateLoginAction for the certs provider.
        return (gateway, controller, host, await host.ReadyWithProfileAsync(controller.ProfileLink(provider), loginKind));
    }

    /// <summary>
    /// mfa sets Users[1]'s method, and only bob gets a second step, answered by push approval, PIN
    /// 1234 or a TOTP of the seed.
    /// </summary>
    private async Task<(GatewayServer, ControllerServer, AppHost, UiClient)> SignInAsync(string user, string password, string mfa = "Totp")
    {
        var (gateway, controller, host, ui) = await StartAsync(c => c.Users[1].Mfa = mfa);
        await ui.ResultAsync("loginCredentialsAsync", user, password);
        if (user == "bob")
        {
            await ui.StateAsync(s => UiClient.Action(s, "MfaLoginAction") != null);
            // For a push, ContinueWith and Unwrap first wait for the request and then retry
            // ApprovePush until it reports a pending push.
            await (mfa switch
            {
                "Push" => ui.ResultAsync("loginMfaPushAsync").ContinueWith(_ => ServiceHost.EventuallyAsync(() => Task.FromResult(controller.ApprovePush(user))), TaskScheduler.Default).Unwrap(),
                "Fido2" => ui.ResultAsync("loginMfaFido2PinAsync", "1234"),
                _ => ui.ResultAsync("loginMfaCodeAsync", Tokens.Totp("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow))
            });
        }

        // Sign-in counts as complete only once the gateway has seen the user's login.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Logins.Contains(user)), 20);
        return (gateway, controller, host, ui);
    }

    [Fact]
    public async Task AOneOfGroupEndsWithACodeAfterAWrongOneAndItsClaimReachesTheGateway()
    {
        // The returned objects belong to the test, so each gets an await using; they are disposed
        // in reverse order: host, controller, gateway.
        var (gateway, controller, host, ui) = await SignInAsync("bob", "bob-password");
        await using var _ = gateway;
        await using var __ = controller;
        await using var ___ = host;

        // A one-of group with two choices becomes two remedy actions: an OTP that takes numeric
        // input and a display message.
        await gateway.PushMethodAsync("remedy-actions-one-of", new JsonObject
        {
            ["groupId"] = "g1", ["displayName"] = "Finance", ["actions"] = new JsonArray(
                new JsonObject { ["type"] = "otp-authentication", ["message"] = "Your code", ["actionIdentifier"] = "a1", ["claimSuffix"] = "mfa" },
                new JsonObject { ["type"] = "display-message", ["message"] = "Or ask the help desk", ["actionIdentifier"] = "a2" })
        });
        var state = await ui.StateAsync(s => Remedy(s, "RemedyOtp") != null && Remedy(s, "RemedyDisplayMessage") != null);
        var otp = (string)Remedy(state, "RemedyOtp")!["Id"]!;
        Assert.Equal("numeric", (string?)Remedy(state, "RemedyOtp")!["Details"]!["Seed"]!["InputType"]);

        // A wrong code leaves the OTP action in place with the invalid-OTP error.
        await ui.ResultAsync("respondMfaCodeAsync", otp, "000000");
        state = await ui.StateAsync(s => Remedy(s, "RemedyOtp")?["Details"]!["ErrorMessage"] != null);
        Assert.StartsWith(DisplayMessages.InvalidOtp, (string?)Remedy(state, "RemedyOtp")!["Details"]!["ErrorMessage"]!["Message"]);

        // The right code removes both actions of the group, and the claim suffix mfa reaches the
        // gateway.
        await ui.ResultAsync("respondMfaCodeAsync", otp, Tokens.Totp("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow));
        await ui.StateAsync(s => Remedy(s, "RemedyOtp") == null && Remedy(s, "RemedyDisplayMessage") == null);
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Claims.Contains("mfa")));
    }

    [Fact]
    public async Task APushRemedyGrantsItsClaimOnceApproved()
    {
        var (gateway, controller, host, ui) = await SignInAsync("bob", "bob-password", "Push");
        await using var _ = gateway;
        await using var __ = controller;
        await using var ___ = host;

        // A single push request, outside any group, with the same 30-second timeout as at sign-in.
        await gateway.PushMethodAsync("otp-authentication", new JsonObject { ["message"] = "Approve on your phone", ["claimSuffix"] = "push" });
        var state = await ui.StateAsync(s => Remedy(s, "RemedyOtp") != null);
        Assert.Equal(30, (int?)Remedy(state, "RemedyOtp")!["Details"]!["Seed"]!["Timeout"]);

        await ui.ResultAsync("respondMfaPushAsync", (string)Remedy(state, "RemedyOtp")!["Id"]!);
        // One second after the push is requested there is no claim yet, because nothing has been
        // approved.
        await Task.Delay(1000);
        Assert.DoesNotContain("push", gateway.Claims);
        await ServiceHost.EventuallyAsync(() => Task.FromResult(controller.ApprovePush("bob")));
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Claims.Contains("push")));
    }

    [Fact]
    public async Task TheSecurityKeyThatSignedInAnswersARemedyWithItsPin()
    {
        var (gateway, controller, host, ui) = await SignInAsync("bob", "bob-password", "Fido2");
        await using var _ = gateway;
        await using var __ = controller;
        await using var ___ = host;

        await gateway.PushMethodAsync("otp-authentication", new JsonObject { ["message"] = "Touch your key", ["claimSuffix"] = "key" });
        var state = await ui.StateAsync(s => Remedy(s, "RemedyOtp") != null);
        // The key was enrolled during sign-in, so the remedy is not a registration.
        Assert.False((bool)Remedy(state, "RemedyOtp")!["Details"]!["Seed"]!["IsRegistrationFlow"]!);

        await ui.ResultAsync("respondMfaFido2PinAsync", (string)Remedy(state, "RemedyOtp")!["Id"]!, "1234");
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Claims.Contains("key")));
    }

    [Fact]
    public async Task ThePasswordAgainGrantsItsClaimAfterAWrongOneWhileAReasonEndsItsRemedy()
    {
        var (gateway, controller, host, ui) = await SignInAsync("alice", "alice-password");
        await using var _ = gateway;
        await using var __ = controller;
        await using var ___ = host;

        // Two separate requests: the password again, and a reason.
        await gateway.PushMethodAsync("password-authentication", new JsonObject { ["message"] = "Your password again", ["claimSuffix"] = "pw" });
        await gateway.PushMethodAsync("reason", new JsonObject { ["message"] = "Why?", ["claimSuffix"] = "why" });
        var state = await ui.StateAsync(s => Remedy(s, "RemedyEnterPassword") != null && Remedy(s, "RemedyReason") != null);
        var password = (string)Remedy(state, "RemedyEnterPassword")!["Id"]!;

        // A wrong password gives exactly InvalidPassword; the right one grants pw.
        await ui.ResultAsync("respondEnterPasswordAsync", password, "wrong");
        state = await ui.StateAsync(s => Remedy(s, "RemedyEnterPassword")?["Details"]!["ErrorMessage"] != null);
        Assert.Equal(DisplayMessages.InvalidPassword, (string?)Remedy(state, "RemedyEnterPassword")!["Details"]!["ErrorMessage"]!["Message"]);
        await ui.ResultAsync("respondEnterPasswordAsync", password, "alice-password");
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Claims.Contains("pw")));

        // The reason's Id comes from the earlier state and is still valid. Any text answers it,
        // and both actions are then gone.
        await ui.ResultAsync("respondReasonAsync", (string)Remedy(state, "RemedyReason")!["Id"]!, "month-end report");
        await ui.StateAsync(s => Remedy(s, "RemedyEnterPassword") == null && Remedy(s, "RemedyReason") == null);
    }

    [Fact]
    public async Task ThePasswordAgainIsTheSignInsCertificateOpenedWithItsPinWhichIsNotKept()
    {
        // A certificate provider with dave, so the UI waits for a CertificateLoginAction instead
        // of the credentials form.
        var (gateway, controller, host, ui) = await StartAsync(c =>
        {
            c.IdentityProviders.Add(new IdentityProviderConfig { Name = "certs", Type = "Certificate" });
            c.Users.Add(new UserConfig { Username = "dave", Password = "dave-pin", IdentityProvider = "certs", Sites = ["site-a"] });
        }, "certs", "CertificateLoginAction");
        await using var _ = gateway;
        await using var __ = controller;
        await using var ___ = host;
        // As at sign-in, choosing the certificate without a PIN errors first, and the PIN then
        // signs dave in.
        await ui.ResultAsync("loginCertificateAsync", "dave");
        await ui.StateAsync(s => UiClient.Action(s, "CertificateLoginAction")?["Details"]!["ErrorMessage"] != null);
        await ui.ResultAsync("loginCertificatePinAsync", "dave-pin");
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Logins.Contains("dave")), 20);

        await gateway.PushMethodAsync("password-authentication", new JsonObject { ["message"] = "Your certificate again", ["claimSuffix"] = "cert" });
        var password = (string)Remedy(await ui.StateAsync(s => Remedy(s, "RemedyEnterPassword") != null), "RemedyEnterPassword")!["Id"]!;
        // Answered without a PIN, the request fails and grants no cert claim, because the PIN from
        // sign-in was not kept.
        await ui.ResultAsync("respondEnterPasswordCertificateAsync", password);
        await ui.StateAsync(s => Remedy(s, "RemedyEnterPassword")?["Details"]!["ErrorMessage"] != null);
        Assert.DoesNotContain("cert", gateway.Claims);

        // Sending the PIN with the answer opens the certificate again and grants the claim.
        await ui.ResultAsync("respondEnterPasswordCertificateAsync", password, "dave-pin");
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Claims.Contains("cert")));
    }

    [Fact]
    public async Task ABrowserSignInAnswersThePasswordAgainAndItsRenewalAtTheIdentityProvider()
    {
        var (gateway, controller, host, ui) = await StartAsync(c =>
        {
            c.IdentityProviders.Add(new IdentityProviderConfig { Name = "sso", Type = "Saml" });
            c.Users.Add(new UserConfig { Username = "carol", Password = "carol-password", IdentityProvider = "sso", Sites = ["site-a"] });
            // A claims token lifetime of 40 makes a TokenRenewalAction come up during the test.
            c.ClaimsTokenLifetimeSeconds = 40;
        }, "sso", "SamlLoginAction");
        await using var _ = gateway;
        await using var __ = controller;
        await using var ___ = host;
        await ui.ResultAsync("loginSamlAsync");
        // The numbers 1, 2 and 3 go, in turn, to the sign-in, the remedy and the renewal link,
        // each answered with carol's credentials at the provider.
        await ui.FollowSamlLinkAsync(1, "carol", "carol-password");
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Logins.Contains("carol")), 20);

        await gateway.PushMethodAsync("password-authentication", new JsonObject { ["message"] = "Sign in again", ["claimSuffix"] = "sso" });
        var state = await ui.StateAsync(s => Remedy(s, "RemedyEnterPassword") != null);
        await ui.ResultAsync("respondEnterPasswordExternalAsync", (string)Remedy(state, "RemedyEnterPassword")!["Id"]!);
        await ui.FollowSamlLinkAsync(2, "carol", "carol-password");
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Claims.Contains("sso")));

        state = await ui.StateAsync(s => UiClient.Action(s, "TokenRenewalAction") != null, 30);
        // Counted just before the renewal, which must add two /authentication/ requests once its
        // link is followed.
        var signIns = controller.RequestCounts["/authentication/"];
        await ui.ResultAsync("respondRenewExternalAsync", (string)UiClient.Action(state, "TokenRenewalAction")!["Id"]!);
        await ui.FollowSamlLinkAsync(3, "carol", "carol-password");
        await ui.StateAsync(s => UiClient.Action(s, "TokenRenewalAction") == null);
        await ServiceHost.EventuallyAsync(() => Task.FromResult(controller.RequestCounts["/authentication/"] == signIns + 2));
    }

    [Fact]
    public async Task ARenewalThatAsksForTheSecondFactorKeepsTheSessionWithTheCode()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData, c =>
        {
            // RenewalNeedsMfa makes bob's token renewal ask for his code again.
            c.Users[1].RenewalNeedsMfa = true;
            c.ClaimsTokenLifetimeSeconds = 40;
        });
        await using var host = new AppHost();
        var ui = await host.ReadyWithProfileAsync(controller.ProfileLink(ControllerHost.Provider));
        await ui.ResultAsync("loginCredentialsAsync", "bob", "bob-password");
        await ui.StateAsync(s => Kinds(s).Contains("MfaLoginAction"));
        await ui.ResultAsync("loginMfaCodeAsync", Tokens.Totp("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow));

        // Within 40 the renewal shows up as an OtpAction. A fresh code answers it, which makes the
        // second call to the on-boarding OTP path after the one at sign-in.
        var state = await ui.StateAsync(s => Kinds(s).Contains("OtpAction"), 40);
        await ui.ResultAsync("respondMfaCodeAsync", Id(state, "OtpAction"), Tokens.Totp("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow));
        await ServiceHost.EventuallyAsync(() => Task.FromResult(controller.RequestCounts["/authentication/on-boarding/otp/"] == 2));
        await ui.StateAsync(s => !Kinds(s).Contains("OtpAction"));
        // The session is still bob's after the renewal.
        Assert.Equal("bob", (string?)ui.State!["Session"]!["Username"]);
    }

    [Fact]
    public async Task TheCollectivesProfileConfigurationIsAppliedOnceTheUserAgrees()
    {
        ControllerConfig? config = null;
        await using var controller = await ControllerHost.StartAsync(_controllerData, c => config = c);
        // Set after the start, once the port is known; the single profile also pins the
        // controller's CA fingerprint.
        config!.ProfileSettings = new JsonObject
        {
            ["controlled_by_admin"] = true, ["profiles"] = new JsonArray(new JsonObject
            {
                ["name"] = "finance", ["controller_url"] = $"https://127.0.0.1:{controller.Port}/", ["identity_provider_name"] = "local",
                ["ca_fingerprint"] = controller.Ca.Fingerprint
            })
        };
        await using var host = new AppHost();
        var ui = await host.ReadyWithProfileAsync(controller.ProfileLink(ControllerHost.Provider));
        await ui.ResultAsync("loginCredentialsAsync", "alice", "alice-password");

        var state = await ui.StateAsync(s => Kinds(s).Contains("ProfileConfigurationUpdateAction"));
        // The finance profile only appears after the update is accepted.
        await ui.ResultAsync("respondProfileConfigurationUpdateAsync", Id(state, "ProfileConfigurationUpdateAction"));
        await ui.StateAsync(s => s["Profiles"]!.AsArray().Any(p => (string?)p!["Name"] == "finance"));
    }

    [Fact]
    public async Task TheMessageOfTheDayIsConfirmedOnceWhileThePasswordWarningComesWithEachSignIn()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData, c =>
        {
            // Users[0] gets a password that expires in 5 days.
            c.MessageOfTheDay = "Welcome";
            c.Users[0].PasswordExpiresInDays = 5;
        });
        await using var host = new AppHost();
        var ui = await host.ReadyWithProfileAsync(controller.ProfileLink(ControllerHost.Provider));
        await ui.ResultAsync("loginCredentialsAsync", "alice", "alice-password");

        var state = await ui.StateAsync(s => Kinds(s).Contains("MessageOfTheDayAction") && Kinds(s).Contains("PasswordExpirationAction"));
        // Assert.Single with a value checks that exactly one MessageOfTheDayAction is pending.
        Assert.Single(Kinds(state), "MessageOfTheDayAction");
        // The message of the day is confirmed with respondMotdAsync, the warning with
        // respondMessageAsync.
        await ui.ResultAsync("respondMotdAsync", Id(state, "MessageOfTheDayAction"));
        await ui.ResultAsync("respondMessageAsync", Id(state, "PasswordExpirationAction"));
        await ui.StateAsync(s => !Kinds(s).Contains("MessageOfTheDayAction") && !Kinds(s).Contains("PasswordExpirationAction"));

        await ui.ResultAsync("logout");
        await ui.StateAsync(s => Kinds(s).Contains("CredentialsLoginAction"));
        await ui.ResultAsync("loginCredentialsAsync", "alice", "alice-password");
        // At the second sign-in the warning comes back. The one-second wait gives a repeated
        // message of the day time to show, and it must not appear.
        await ui.StateAsync(s => Kinds(s).Contains("PasswordExpirationAction"));
        await Task.Delay(1000);
        Assert.DoesNotContain("MessageOfTheDayAction", Kinds(ui.State!));
        Assert.Single(Kinds(ui.State!), "PasswordExpirationAction");
    }

    /// <summary>
    /// Top-level action kinds, unlike Remedy, which reads Details.Kind.
    /// </summary>
    private static List<string?> Kinds(JsonNode state) => state["Actions"]!.AsArray().Select(a => (string?)a!["Kind"]).ToList();

    /// <summary>
    /// Throws if no action of that kind is pending.
    /// </summary>
    private static string Id(JsonNode state, string kind) =>
        (string)state["Actions"]!.AsArray().First(a => (string?)a!["Kind"] == kind)!["Id"]!;
}
