using System.Diagnostics;
using System.Text.Json.Nodes;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Cryptography;
using Shared.Telemetry;

namespace Client.Tests;

/// <summary>
/// A user's sign-in with credentials keeps them as the controller's keep-me-signed-in policy (sent
/// with the entitlements) and the user's remember-me say.
/// </summary>
public sealed class KeepMeSignedInTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("client-test-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Theory]
    [InlineData(null, true, true)]
    [InlineData(Toggle.Show, false, false)]
    [InlineData(Toggle.Enabled, false, true)]
    [InlineData(Toggle.Disabled, true, false)]
    public async Task TheCredentialsAreKeptAsThePolicyAndTheUserSay(Toggle? policy, bool rememberMe, bool kept)
    {
        await using var controller = await ControllerHost.StartAsync(Path.Combine(_directory, "controller"), c =>
            c.ClientSettings = policy == null ? null : new JsonObject { ["keep_me_signed_in"] = policy.ToString() });
        var settings = new JsonSettingsManager(Path.Combine(_directory, "settings.json"), false, _directory);
        var storage = new FileSecureStorage(Path.Combine(_directory, "secure"));
        await storage.StoreCaCertificateAsync("127.0.0.1", controller.Ca.Base64Pem);
        var provider = new CredentialProvider { Name = ControllerHost.Provider };
        var controllerUrl = new ControllerUrl(new Uri($"https://127.0.0.1:{controller.Port}"));
        var setup = new Setup(storage, settings);
        var profile = new Profile("work", controllerUrl, controller.Ca.Fingerprint, provider);
        // The profile is stored, set on the setup and named in settings; the last assertion reads
        // it back through setup.SelectedProfile.
        await setup.StoreProfileAsync(profile);
        setup.SetProfile(profile);
        settings.Profile = profile.ExtractedId;
        var tokens = new TokenProvider();
        var certificates = new CertificateProvider(storage, tokens);
        var system = new LinuxSystemInformationProvider();
        var controllerApi = new ControllerApi(storage, system, certificates, tokens, setup, new DeviceClaimsHandler(system, settings),
            new OverrideSrcIpProvider(), 10);
        var actionCenter = new ActionCenter(new HeadlessShortcutHandler());
        var loginData = new LoginData { ControllerUrl = controllerUrl, IdentityProvider = provider };
        await using var handler = new ConnectCredentialsLoginHandler(actionCenter, new AppSettings(setup),
            new ControllerLoginApi(controllerApi, certificates, storage, tokens, false), storage, settings, loginData,
            new SigninTelemetryScope(new ActivitySource("test")), provider);

        // The login is started without awaiting it; the test polls until exactly one pending
        // consumer action appears and fills that.
        var login = handler.RunAsync(false, null);
        await ServiceHost.EventuallyAsync(() => Task.FromResult(actionCenter.GetPendingConsumerActions().Count == 1));
        var action = (CredentialsLoginAction)actionCenter.GetPendingConsumerActions()[0];
        action.Username = "alice";
        action.Password = SecureBytes.FromString("alice-password");
        action.RememberMe = rememberMe;
        // Submitting hands the user name, password and remember-me choice to the handler.
        await action.SubmitInputAsync();

        // The run must end in LoggingIn within twenty seconds, or WaitAsync throws a
        // TimeoutException.
        Assert.Equal(LoginState.LoggingIn, await login.WaitAsync(TimeSpan.FromSeconds(20)));
        // Both the stored credentials and the provider's RememberMe flag must match the row's
        // expected outcome.
        Assert.Equal(kept, await ((ISecureStorage)storage).HasCredentialsAsync(profile.ExtractedId));
        Assert.Equal(kept, ((CredentialProvider)setup.SelectedProfile!.IdentityProvider!).RememberMe);
    }
}
