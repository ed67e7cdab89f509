/*
 * Starts two controllers on one data directory and signs alice in on the first. The first's
 * profile settings then put both profiles into group g, and once the UI accepts that update it
 * shows two profiles. The tests stop the first controller, sign in again, and use each
 * controller's /authentication/ count to tell which member took the session. They then check how
 * respondReconnectFallbackProfileAsync or the periodic group check moves the session back to the
 * first once it runs again.
 */
using System.Text.Json.Nodes;
using ControllerStandIn;

namespace Client.Tests;

/// <summary>
/// Two controller stand-ins of one collective whose profiles share a group: the session goes to
/// the member that answers and comes back to the preferred one when the UI asks.
/// </summary>
public sealed class ProfileGroupTests : IDisposable
{
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;

    public void Dispose() => Directory.Delete(_controllerData, true);

    /// <summary>
    /// Zero while a controller has seen no sign-in.
    /// </summary>
    private static int Count(ControllerServer controller) => controller.RequestCounts.GetValueOrDefault("/authentication/");

    /// <summary>
    /// The Kind of each pending UI action, in order.
    /// </summary>
    private static List<string?> Kinds(JsonNode state) => state["Actions"]!.AsArray().Select(a => (string?)a!["Kind"]).ToList();

    /// <summary>
    /// Signed in on the first controller, whose collective then puts both controllers' profiles in one group.
    /// </summary>
    private async Task<(ControllerServer First, ControllerServer Second, UiClient Ui)> SignedInToTheGroupAsync(AppHost host)
    {
        // The second starts before the first, so that its port is known when the first's profile
        // list is written.
        var second = await ControllerHost.StartAsync(_controllerData);
        ControllerConfig? config = null;
        // The callback only captures the first's config object; ProfileSettings is set after the
        // start so that it can use the first's own port, and the server reads it when alice signs
        // in.
        var first = await ControllerHost.StartAsync(_controllerData, c => config = c);
        config!.ProfileSettings = new JsonObject
        {
            ["controlled_by_admin"] = true, ["profiles"] = new JsonArray(
                new JsonObject { ["name"] = "first", ["controller_url"] = $"https://127.0.0.1:{first.Port}/", ["identity_provider_name"] = "local", ["grouping"] = "g" },
                new JsonObject { ["name"] = "second", ["controller_url"] = $"https://127.0.0.1:{second.Port}/", ["identity_provider_name"] = "local", ["grouping"] = "g" })
        };
        var ui = await host.ReadyWithProfileAsync(first.ProfileLink(ControllerHost.Provider));
        await ui.ResultAsync("loginCredentialsAsync", "alice", "alice-password");
        // The group only takes effect once the user accepts the ProfileConfigurationUpdateAction
        // by its Id.
        var state = await ui.StateAsync(s => Kinds(s).Contains("ProfileConfigurationUpdateAction"));
        await ui.ResultAsync("respondProfileConfigurationUpdateAsync",
            (string)state["Actions"]!.AsArray().First(a => (string?)a!["Kind"] == "ProfileConfigurationUpdateAction")!["Id"]!);
        await ui.StateAsync(s => s["Profiles"]!.AsArray().Count == 2);
        return (first, second, ui);
    }

    private static async Task SignInAsync(UiClient ui)
    {
        // Waits up to 30 for the credentials form, signs in, and waits until alice holds the
        // session and the form is gone.
        await ui.StateAsync(s => Kinds(s).Contains("CredentialsLoginAction"), 30);
        await ui.ResultAsync("loginCredentialsAsync", "alice", "alice-password");
        await ui.StateAsync(s => (string?)s["Session"]?["Username"] == "alice" && !Kinds(s).Contains("CredentialsLoginAction"));
    }

    [Fact]
    public async Task AnUnreachablePreferredProfileFailsOverToTheNextMemberAndTheUiReconnectsItWhenItIsBack()
    {
        await using var host = new AppHost();
        var (first, second, ui) = await SignedInToTheGroupAsync(host);
        await using var _ = second;
        // While the preferred member is serving there is nothing to reconnect, so the call answers
        // false.
        Assert.Equal(false, (bool?)await ui.ResultAsync("respondReconnectFallbackProfileAsync"));

        // The port is kept so that the first can come back at the same address.
        var port = first.Port;
        await first.DisposeAsync();
        await ui.ResultAsync("logout");
        // With the first stopped, the new sign-in lands on the second, which sees exactly one
        // request.
        await SignInAsync(ui);
        Assert.Equal(1, Count(second));

        // Once the first is back, the call answers true, and the next sign-in goes to the first
        // while the second's count stays at one.
        await using (first = await ControllerHost.StartAsync(_controllerData, c => c.Port = port))
        {
            Assert.Equal(true, (bool?)await ui.ResultAsync("respondReconnectFallbackProfileAsync"));
            await SignInAsync(ui);
            Assert.Equal(1, Count(first));
            Assert.Equal(1, Count(second));
        }
    }

    [Fact]
    public async Task WithAllSitesDownTheFallbackProfileFailsOverToTheFirstOnlyOnceItHasBeenUnavailableForAMinute()
    {
        await using var host = new AppHost();
        var (first, second, ui) = await SignedInToTheGroupAsync(host);
        await using var _ = second;
        var port = first.Port;
        await first.DisposeAsync();
        await ui.ResultAsync("logout");
        // Marks when the first became unavailable, just before the failover sign-in.
        var unavailableSince = DateTimeOffset.UtcNow;
        await SignInAsync(ui);

        // These sites have no gateway, so none is reachable and the group is asked every 30 s.
        await using (first = await ControllerHost.StartAsync(_controllerData, c => c.Port = port))
        {
            // Waits up to 100 for the credentials form that the failover brings; it must not come
            // before a minute has passed since unavailableSince.
            await ui.StateAsync(s => Kinds(s).Contains("CredentialsLoginAction"), 100);
            Assert.True(DateTimeOffset.UtcNow - unavailableSince >= TimeSpan.FromMinutes(1));
            await SignInAsync(ui);
            // The new session is on the first, which has now seen its first sign-in.
            Assert.Equal(1, Count(first));

            // The first answered, so only the second's failure counts: no failover for another minute.
            await Task.Delay(TimeSpan.FromSeconds(30));
            // Thirty seconds on there is still no credentials form, so no second failover has
            // begun.
            Assert.DoesNotContain("CredentialsLoginAction", Kinds(ui.State!));
        }
    }
}
