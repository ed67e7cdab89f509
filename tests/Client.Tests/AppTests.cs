using System.Text.Json.Nodes;
using GatewayStandIn;
using Shared.Client.Resources;
using static Client.Tests.UiClient;

namespace Client.Tests;

/// <summary>
/// The UI host with a UI connected on its port: the wait for ready, the state pushed, the UI's
/// calls, and the listener replaced when the UI stops answering.
/// </summary>
public sealed class AppTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own controller data
    /// directory, which Dispose removes recursively.
    /// </summary>
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;

    public void Dispose() => Directory.Delete(_controllerData, true);

    [Fact]
    public async Task TheHostWaitsForReadyAndAnUnansweringUiIsReplacedByAFreshListenerThatSendsTheState()
    {
        await using var host = new AppHost();
        var setupResult = new TaskCompletionSource<string?>();
        host.StatusProvider.SetupLogic.OnInitializeSetupResult += setupResult.SetResult;
        var stalled = await host.ConnectAsync(answerPings: false);
        // A second with no readyAsync call shows that setup holds back its result until the UI
        // reports ready.
        await Task.Delay(1000);
        Assert.False(setupResult.Task.IsCompleted);

        await stalled.ResultAsync("readyAsync", true);
        // Right after ready, a host with no profile reports this setup result within ten seconds,
        // and the stalled UI still gets the Idle state.
        Assert.Equal("No profiles configured.", await setupResult.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("Idle", (string?)(await stalled.StateAsync(_ => true))["ConnectionStatus"]);

        // Replacing the listener must not end the host, unlike losing the UI in
        // LosingTheUiStopsTheHost.
        await host.App.RestartServiceListenerIfNeededAsync();
        Assert.False(host.Run.IsCompleted);
        var ui = await host.ConnectAsync();
        // As the program does from time to time: a UI that answers gets the state.
        await ServiceHost.EventuallyAsync(async () =>
        {
            await host.App.RestartServiceListenerIfNeededAsync();
            return ui.State != null;
        });
        var state = ui.State!;
        Assert.Equal("Idle", (string?)state["ConnectionStatus"]);
        // A fresh data directory gives AutoLogin true in the pushed settings.
        Assert.True((bool)state["Settings"]!["AutoLogin"]!);
    }

    [Fact]
    public async Task AUiThatReplacesAnUnansweringOneHearsOfTheSessionStartedBeforeIt()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData);
        await using var host = new AppHost();
        var stalled = await host.ConnectAsync(answerPings: false);
        await stalled.ResultAsync("readyAsync", true);
        await stalled.ResultAsync("setProvidedUrlAsync", controller.ProfileLink(ControllerHost.Provider));
        // The stalled UI reaches a pending credentials sign-in before it is replaced, so the
        // session exists before the new UI connects.
        await stalled.StateAsync(s => Action(s, "CredentialsLoginAction") != null);

        await host.App.RestartServiceListenerIfNeededAsync();
        var ui = await host.ConnectAsync();
        await ui.ResultAsync("portalBannerShown");

        // The test passes once a webStatusUpdated notification reaches the new UI, polled by
        // EventuallyAsync.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(ui.Notifications.Any(n => n.Method == "webStatusUpdated")));
    }

    [Fact]
    public async Task AliceSignsInFromTheUiWithAProfileLinkThenSuspendsResumesLogsOutAndQuits()
    {
        await using var gateway = GatewayServer.Start(_controllerData);
        await using var controller = await ControllerHost.StartAsync(_controllerData,
            c => c.Sites[0]["gateways"] = new JsonArray(new JsonObject
            {
                ["name"] = "gateway-a", ["host"] = $"127.0.0.1:{gateway.Port}", ["vpn_protocol"] = "Tcp", ["weight"] = 100
            }));
        await using var host = new AppHost();
        var ui = await host.ConnectAsync();
        await ui.ResultAsync("readyAsync", true);

        // setProvidedUrlAsync answers the new profile's id, which the state must then show as
        // SelectedProfile once the credentials sign-in is pending.
        var profile = (string?)await ui.ResultAsync("setProvidedUrlAsync", controller.ProfileLink(ControllerHost.Provider));
        var state = await ui.StateAsync(s => Action(s, "CredentialsLoginAction") != null);
        Assert.Equal(profile, (string?)state["SelectedProfile"]);

        await ui.ResultAsync("loginCredentialsAsync", "alice", "alice-password", true);
        // Waits for Connected with exactly one site whose Status is up; SingleOrDefault with ?.
        // keeps the predicate false while the site list is empty.
        state = await ui.StateAsync(s => (string?)s["ConnectionStatus"] == "Connected" &&
                                         (string?)s["Session"]!["Sites"]!.AsArray().SingleOrDefault()?["Status"] == "up");
        Assert.Equal("alice", (string?)state["Session"]!["Username"]);
        Assert.Equal("site-a", (string?)(await ui.ResultAsync("getEntitlementsAsync"))![0]!["SiteName"]);
        // After a one-second settle the webStatusUpdated count is taken, and it must not grow over
        // the next second, so a steady connection sends no repeated web status.
        await Task.Delay(1000);
        var webStatusCount = ui.Notifications.Count(n => n.Method == "webStatusUpdated");
        await Task.Delay(1000);
        Assert.Equal(webStatusCount, ui.Notifications.Count(n => n.Method == "webStatusUpdated"));

        await ui.ResultAsync("suspendAsync");
        await ui.StateAsync(s => (bool)s["Suspended"]!);
        await ui.ResultAsync("resume");
        await ui.StateAsync(s => !(bool)s["Suspended"]!);

        await ui.ResultAsync("logout");
        await ui.StateAsync(s => (string?)s["ConnectionStatus"] != "Connected");

        await ui.ResultAsync("quit");
        // quit must end the host's run within twenty seconds, or WaitAsync throws a
        // TimeoutException.
        await host.Run.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task AnEmptyUserNameIsRefusedWithTheSignInsErrorAndTheSignInStaysOpenForAnotherTry()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData);
        await using var host = new AppHost();
        var ui = await host.ReadyWithProfileAsync(controller.ProfileLink(ControllerHost.Provider));
        // The pending credentials action's Id is kept to show that a failed try leaves the same
        // action open.
        var login = (string?)Action(ui.State!, "CredentialsLoginAction")!["Id"];

        // An empty user name sets Error to the standard authentication failure text.
        await ui.ResultAsync("loginCredentialsAsync", "", "alice-password");
        var state = await ui.StateAsync(s => s["Error"] != null);
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, (string?)state["Error"]);
        Assert.Equal(login, (string?)Action(state, "CredentialsLoginAction")?["Id"]);

        // Clearing the error empties Error in the pushed state; the retry with a user name then
        // signs alice in.
        await ui.ResultAsync("removeLoginErrorAsync");
        await ui.StateAsync(s => s["Error"] == null);
        await ui.ResultAsync("loginCredentialsAsync", "alice", "alice-password");
        await ui.StateAsync(s => (string?)s["Session"]!["Username"] == "alice");
    }

    [Fact]
    public async Task SettingsArePersistedAndPushedWhileWrongLinksProfilesAndActionIdsAreRefused()
    {
        await using var host = new AppHost();
        var ui = await host.ConnectAsync();
        await ui.ResultAsync("readyAsync", false);

        Assert.True((bool)(await ui.ResultAsync("setAutoStartAsync", true))!);
        await ui.StateAsync(s => (bool)s["Settings"]!["AutoStart"]!);
        // The check expects indented JSON, with a space after the colon, in settings.json under
        // the host's data directory.
        Assert.Contains("\"AutoStart\": true", File.ReadAllText(Path.Combine(host.DataDirectory, "settings.json")));

        // CallAsync returns the whole JSON-RPC response, so a refusal shows up as an error member;
        // the link's refusal message must equal what validateUrlAsync gives for the same link.
        var badLink = await ui.CallAsync("setProvidedUrlAsync", "https://127.0.0.1:8443/?idp=local");
        Assert.NotNull(badLink["error"]);
        Assert.Equal((string?)(await ui.CallAsync("validateUrlAsync", "https://127.0.0.1:8443/?idp=local"))["error"]!["message"],
            (string?)badLink["error"]!["message"]);
        Assert.NotNull((await ui.CallAsync("removeProfileAsync", "no-such-profile"))["error"]);
        Assert.NotNull((await ui.CallAsync("respondMessageAsync", "no-such-action"))["error"]);
        // With no profile set on this host, loginCredentialsAsync also answers an error.
        Assert.NotNull((await ui.CallAsync("loginCredentialsAsync", "alice", "alice-password"))["error"]);
    }

    [Fact]
    public async Task LosingTheUiStopsTheHost()
    {
        await using var host = new AppHost();
        var ui = await host.ConnectAsync();
        await ui.ResultAsync("readyAsync", true);

        // Disposing the only UI connection must make the host's run finish within twenty seconds.
        ui.Dispose();
        await host.Run.WaitAsync(TimeSpan.FromSeconds(20));
    }
}
