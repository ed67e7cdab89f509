/*
 * Drives the client through its UI protocol (AppHost and UiClient) or its headless service
 * (ServiceHost) against a controller started for each test, and checks every sign-in step that
 * follows a password: the on-boarding one-time code, a RADIUS challenge, a push, a security key
 * PIN, SAML through a browser link, and a certificate PIN. UI tests call an action by name with
 * ResultAsync, then poll the published state with StateAsync until an action, an error or a
 * session appears, and read its JSON details. The controller's per-path RequestCounts show how
 * many enrolment or sign-in calls actually reached it. Each test instance gets its own controller
 * data directory, which Dispose removes.
 */
using System.Text.Json.Nodes;
using ControllerStandIn;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Resources;
using static Client.Tests.UiClient;

namespace Client.Tests;

/// <summary>
/// Sign-ins beyond a password, answered from the UI: the on-boarding one-time password, a RADIUS
/// challenge, a push, a security key, the browser's SAML sign-in and a certificate with its PIN.
/// </summary>
public sealed class LoginTests : IDisposable
{
    /// <summary>
    /// Seed that bob's on-boarding action must carry; Tokens.Totp turns it into the current code
    /// that the tests send as the right answer.
    /// </summary>
    private const string BobSecret = "JBFHX9CSUMMI2IFV";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh directory and
    /// controllers in different tests share no data.
    /// </summary>
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;

    /// <summary>
    /// Runs after the test method, whose await using has already disposed the controller and host;
    /// the delete is recursive.
    /// </summary>
    public void Dispose() => Directory.Delete(_controllerData, true);

    [Fact]
    public async Task BobOnBoardsThisDeviceWithTheCodeOfHisSeedAfterAWrongOneAndLaterSignsInWithoutACode()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData);
        await using var host = new AppHost();
        // Gives the UI a profile link for the default provider and returns the client that every
        // later call goes through.
        var ui = await host.ReadyWithProfileAsync(controller.ProfileLink(ControllerHost.Provider));

        await ui.ResultAsync("loginCredentialsAsync", "bob", "bob-password");
        // A correct password is not enough on its own: the state must gain an MfaLoginAction, and
        // its seed must hold bob's secret for enrolment.
        var mfa = Action(await ui.StateAsync(s => Action(s, "MfaLoginAction") != null), "MfaLoginAction")!;
        Assert.Equal(BobSecret, (string?)mfa["Details"]!["Seed"]!["Secret"]);

        // Six zeros serve as the wrong code. The action stays in place and gains an error that
        // starts with the invalid-OTP message, which may have more text after it.
        await ui.ResultAsync("loginMfaCodeAsync", "000000");
        var state = await ui.StateAsync(s => Action(s, "MfaLoginAction")?["Details"]!["ErrorMessage"] != null);
        Assert.StartsWith(DisplayMessages.InvalidOtp, (string?)Action(state, "MfaLoginAction")!["Details"]!["ErrorMessage"]!["Message"]);

        // The right code is computed from the seed at the current time; the test accepts either
        // Connecting or Connected as proof that sign-in finished.
        await ui.ResultAsync("loginMfaCodeAsync", Tokens.Totp(BobSecret, DateTimeOffset.UtcNow));
        await ServiceHost.EventuallyAsync(() => Task.FromResult(host.StatusProvider.ConnectionStatus is ConnectionStatus.Connecting or ConnectionStatus.Connected));
        // Exactly one initialize call, so the retry after the wrong code stayed on the same
        // enrolment instead of starting a new one.
        Assert.Equal(1, controller.RequestCounts["/authentication/on-boarding/otp/initialize/"]);
        // After enrolment the device keeps a single file in its secure on-boarding directory.
        Assert.Single(Directory.GetFiles(Path.Combine(host.DataDirectory, "secure", "on-boarding")));

        // After logout the same password leads straight to a session named bob, with no code
        // asked.
        await ui.ResultAsync("logout");
        await ui.StateAsync(s => Action(s, "CredentialsLoginAction") != null);
        await ui.ResultAsync("loginCredentialsAsync", "bob", "bob-password");
        await ui.StateAsync(s => (string?)s["Session"]!["Username"] == "bob");
        // The initialize count is still one, so this second sign-in asked for no new enrolment.
        Assert.Equal(1, controller.RequestCounts["/authentication/on-boarding/otp/initialize/"]);
    }

    [Fact]
    public async Task ARadiusChallengeIsAnsweredWithItsStateAndAWrongAnswerBringsANewChallenge()
    {
        // Switches Users[1] to RADIUS. Its seed then carries a State value that ties each answer
        // to one challenge.
        await using var controller = await ControllerHost.StartAsync(_controllerData, c => c.Users[1].Mfa = "Radius");
        await using var host = new AppHost();
        var ui = await host.ReadyWithProfileAsync(controller.ProfileLink(ControllerHost.Provider));

        await ui.ResultAsync("loginCredentialsAsync", "bob", "bob-password");
        var first = (string?)Action(await ui.StateAsync(s => Action(s, "MfaLoginAction") != null), "MfaLoginAction")!["Details"]!["Seed"]!["State"];
        Assert.NotNull(first);

        // A wrong answer must bring a new challenge with a different State, and the controller
        // must see a second initialize call.
        await ui.ResultAsync("loginMfaCodeAsync", "000000");
        var state = await ui.StateAsync(s => Action(s, "MfaLoginAction")?["Details"]!["ErrorMessage"] != null);
        Assert.NotEqual(first, (string?)Action(state, "MfaLoginAction")!["Details"]!["Seed"]!["State"]);
        Assert.Equal(2, controller.RequestCounts["/authentication/on-boarding/otp/initialize/"]);

        // The right answer to the new challenge is a TOTP of the same secret, and it signs bob in.
        await ui.ResultAsync("loginMfaCodeAsync", Tokens.Totp(BobSecret, DateTimeOffset.UtcNow));
        await ui.StateAsync(s => (string?)s["Session"]!["Username"] == "bob");
    }

    [Fact]
    public async Task APushSignInWaitsForItsApproval()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData, c => c.Users[1].Mfa = "Push");
        await using var host = new AppHost();
        var ui = await host.ReadyWithProfileAsync(controller.ProfileLink(ControllerHost.Provider));

        await ui.ResultAsync("loginCredentialsAsync", "bob", "bob-password");
        var mfa = Action(await ui.StateAsync(s => Action(s, "MfaLoginAction") != null), "MfaLoginAction")!;
        // The push seed states a 30-second timeout.
        Assert.Equal(30, (int?)mfa["Details"]!["Seed"]!["Timeout"]);

        // Two seconds after the push is requested there is still no username, so the client waits
        // for approval and does not treat the request as an answer.
        await ui.ResultAsync("loginMfaPushAsync");
        await Task.Delay(2000);
        Assert.Null(ui.State!["Session"]!["Username"]);
        // ApprovePush returns true only because a push for bob is pending; the session appears
        // only after this call.
        Assert.True(controller.ApprovePush("bob"));
        await ui.StateAsync(s => (string?)s["Session"]!["Username"] == "bob");
    }

    [Fact]
    public async Task TheSecurityKeyEnrolsWithItsPinAndLaterAnswersOnlyToThatPin()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData, c => c.Users[1].Mfa = "Fido2");
        await using var host = new AppHost();
        var ui = await host.ReadyWithProfileAsync(controller.ProfileLink(ControllerHost.Provider));

        await ui.ResultAsync("loginCredentialsAsync", "bob", "bob-password");
        var mfa = Action(await ui.StateAsync(s => Action(s, "MfaLoginAction") != null), "MfaLoginAction")!;
        // The first sign-in with a key is a registration. Its action Id is kept so that the second
        // sign-in can wait for a different action.
        Assert.True((bool)mfa["Details"]!["Seed"]!["IsRegistrationFlow"]!);
        var enrolment = mfa["Id"]!.ToString();
        // PIN 1234 enrols the key here and opens it again later.
        await ui.ResultAsync("loginMfaFido2PinAsync", "1234");
        await ServiceHost.EventuallyAsync(() => Task.FromResult(host.StatusProvider.ConnectionStatus is ConnectionStatus.Connecting or ConnectionStatus.Connected));

        await ui.ResultAsync("logout");
        // Removing the on-boarding store after logout makes the next password sign-in ask for the
        // second factor again; the key stays enrolled, so this time it is not a registration.
        Directory.Delete(Path.Combine(host.DataDirectory, "secure", "on-boarding"), true);
        await ui.StateAsync(s => Action(s, "CredentialsLoginAction") != null);
        await ui.ResultAsync("loginCredentialsAsync", "bob", "bob-password");
        // Matching on an Id other than the enrolment's keeps the wait from picking up the old
        // action from the first sign-in.
        mfa = Action(await ui.StateAsync(s => Action(s, "MfaLoginAction") is { } action && action["Id"]!.ToString() != enrolment),
            "MfaLoginAction")!;
        Assert.False((bool)mfa["Details"]!["Seed"]!["IsRegistrationFlow"]!);
        // Any other PIN fails with exactly Fido2OtpFailed, and the enrolled PIN then signs bob in.
        await ui.ResultAsync("loginMfaFido2PinAsync", "0000");
        var state = await ui.StateAsync(s => Action(s, "MfaLoginAction")?["Details"]!["ErrorMessage"] != null);
        Assert.Equal(DisplayMessages.Fido2OtpFailed, (string?)Action(state, "MfaLoginAction")!["Details"]!["ErrorMessage"]!["Message"]);
        await ui.ResultAsync("loginMfaFido2PinAsync", "1234");
        await ui.StateAsync(s => (string?)s["Session"]!["Username"] == "bob");
    }

    [Fact]
    public async Task AutoSamlSendsTheIdentityProvidersLinkWhoseResponseSignsCarolInWhileAForgedOneIsRefused()
    {
        // Adds a SAML provider named sso and a user carol, bound to it and allowed on site-a.
        await using var controller = await ControllerHost.StartAsync(_controllerData, c =>
        {
            c.IdentityProviders.Add(new IdentityProviderConfig { Name = "sso", Type = "Saml" });
            c.Users.Add(new UserConfig { Username = "carol", Password = "carol-password", IdentityProvider = "sso", Sites = ["site-a"] });
        });
        await using var host = new AppHost();
        // This UI starts without a profile: it is made ready, auto-SAML is turned on, and then the
        // sso link is provided, so the client starts the browser sign-in without a loginSamlAsync
        // call.
        var ui = await host.ConnectAsync();
        await ui.ResultAsync("readyAsync", true);
        await ui.ResultAsync("setAutoSamlAsync", true);
        await ui.ResultAsync("setProvidedUrlAsync", controller.ProfileLink("sso"));

        // The client hands the browser URL out as a sendSamlLink notification, whose first
        // parameter is the link.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(ui.Notifications.Any(n => n.Method == "sendSamlLink")));
        var link = (string)ui.Notifications.First(n => n.Method == "sendSamlLink").Params[0]!;
        // Redirects are not followed so that the Location header, which is the link back to the
        // client, can be read; the handler also accepts the controller's own certificate.
        using var browser = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        });
        // An unknown user's credentials are rejected at the identity provider with 401.
        Assert.Equal(401, (int)(await browser.GetAsync(link + "&username=mallory&password=x")).StatusCode);
        // carol's credentials lead to a redirect whose Location is the client link carrying the
        // response parameter.
        var clientLink = (await browser.GetAsync(link + "&username=carol&password=carol-password")).Headers.Location!.ToString();

        // Prefixing the response value with "forged" corrupts it. The client must show the generic
        // authentication-failed message and must not sign carol in.
        await ui.ResultAsync("setMimeUrlAsync", clientLink.Replace("response=", "response=forged"), true);
        var state = await ui.StateAsync(s => Action(s, "SamlLoginAction")?["Details"]!["ErrorMessage"] != null);
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed,
            (string?)Action(state, "SamlLoginAction")!["Details"]!["ErrorMessage"]!["Message"]);

        // The unchanged link then signs carol in.
        await ui.ResultAsync("setMimeUrlAsync", clientLink, true);
        await ui.StateAsync(s => (string?)s["Session"]!["Username"] == "carol");
    }

    /// <summary>
    /// Adds a Certificate provider named certs and the user dave; his password is the PIN of
    /// dave.p12 in the controller's certificates directory.
    /// </summary>
    private Task<ControllerServer> StartWithCertificateUserAsync() =>
        ControllerHost.StartAsync(_controllerData, c =>
        {
            c.IdentityProviders.Add(new IdentityProviderConfig { Name = "certs", Type = "Certificate" });
            c.Users.Add(new UserConfig { Username = "dave", Password = "dave-pin", IdentityProvider = "certs", Sites = ["site-a"] });
        });

    [Fact]
    public async Task DaveOpensHisCertificateWithItsPinAfterAWrongOne()
    {
        await using var controller = await StartWithCertificateUserAsync();
        await using var host = new AppHost();
        // The client finds certificates as files in its own data directory, so dave.p12 is copied
        // there before connecting; it is then listed under the name dave.
        Directory.CreateDirectory(Path.Combine(host.DataDirectory, "certificates"));
        File.Copy(Path.Combine(controller.CertificatesDirectory, "dave.p12"), Path.Combine(host.DataDirectory, "certificates", "dave.p12"));
        var ui = await host.ConnectAsync();
        await ui.ResultAsync("readyAsync", true);
        await ui.ResultAsync("setProvidedUrlAsync", controller.ProfileLink("certs"));
        var login = Action(await ui.StateAsync(s => Action(s, "CertificateLoginAction") != null), "CertificateLoginAction")!;
        Assert.Equal("dave", (string?)login["Details"]!["Certificates"]![0]!["Name"]);

        // Choosing the certificate without a PIN ends in an error on the action.
        await ui.ResultAsync("loginCertificateAsync", "dave");
        await ui.StateAsync(s => Action(s, "CertificateLoginAction")?["Details"]!["ErrorMessage"] != null);
        // A wrong PIN also ends in an error. The /authentication/ count stays at zero, so both
        // failures were caught on the device before any sign-in request.
        await ui.ResultAsync("loginCertificatePinAsync", "wrong");
        await ui.StateAsync(s => Action(s, "CertificateLoginAction")?["Details"]!["ErrorMessage"] != null);
        Assert.Equal(0, controller.RequestCounts.GetValueOrDefault("/authentication/"));

        // The right PIN opens the certificate and signs dave in.
        await ui.ResultAsync("loginCertificatePinAsync", "dave-pin");
        await ui.StateAsync(s => (string?)s["Session"]!["Username"] == "dave");
    }

    [Fact]
    public async Task TheHeadlessServiceSignsInWithItsConfiguredCertificate()
    {
        await using var controller = await StartWithCertificateUserAsync();
        await using var host = new ServiceHost();

        // The service gets the certificate path and its PIN in the config and signs in with no UI.
        // It is given a longer limit of 20 to report dave as User.
        await host.ResultAsync("send-config", new
        {
            ProfileLink = controller.ProfileLink("certs"),
            AuthenticationCertificatePath = Path.Combine(controller.CertificatesDirectory, "dave.p12"),
            AuthenticationCertificatePassword = "dave-pin"
        });

        await ServiceHost.EventuallyAsync(async () => await host.StatusAsync("User") == "dave", 20);
    }

    [Fact]
    public async Task AProviderKindWithoutASignInHereIsNeverSentTheConfiguredPassword()
    {
        // An Oidc provider, for which this client offers no sign-in step.
        await using var controller = await ControllerHost.StartAsync(_controllerData,
            c => c.IdentityProviders.Add(new IdentityProviderConfig { Name = "oidc", Type = "Oidc" }));
        await using var host = new ServiceHost();

        // The username and password are configured but must never be posted. The profile appears,
        // and three seconds later the /authentication/ count is still zero.
        await host.ResultAsync("send-config", new { ProfileLink = controller.ProfileLink("oidc"), Username = "alice", Password = "alice-password" });

        await ServiceHost.EventuallyAsync(async () => await host.StatusAsync("Profile") != null);
        await Task.Delay(3000);
        Assert.Equal(0, controller.RequestCounts.GetValueOrDefault("/authentication/"));
    }

    [Fact]
    public async Task TheHeadlessServiceCannotAnswerTheOnBoardingCodeAndSaysSoWithoutAskingAgain()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData);
        await using var host = new ServiceHost();

        // With the default provider bob must answer an on-boarding code, which a service without a
        // UI cannot do.
        await host.ResultAsync("send-config",
            new { ProfileLink = controller.ProfileLink(ControllerHost.Provider), Username = "bob", Password = "bob-password" });

        // The service reports OnBoardingOtpNeedsUi. Three seconds later the initialize count is
        // still one and the error is unchanged, so it did not ask again.
        await ServiceHost.EventuallyAsync(async () => await host.StatusAsync("Error") == DisplayMessages.OnBoardingOtpNeedsUi, 20);
        await Task.Delay(3000);
        Assert.Equal(1, controller.RequestCounts["/authentication/on-boarding/otp/initialize/"]);
        Assert.Equal(DisplayMessages.OnBoardingOtpNeedsUi, await host.StatusAsync("Error"));
    }
}
