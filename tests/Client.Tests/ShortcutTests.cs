/*
 * Gives site-a two apps, one plain and one guarded by an active reason remedy, then signs in
 * through the app host's UI client and triggers each app. The UI's sendWeblink notifications show
 * which app URLs were opened, and the UI state shows the remedy and refusal actions.
 */
using System.Text.Json.Nodes;

namespace Client.Tests;

/// <summary>
/// The apps of the entitlements are the UI's shortcuts; one opens in the UI once its remedies are
/// answered.
/// </summary>
public sealed class ShortcutTests : IDisposable
{
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;

    public void Dispose() => Directory.Delete(_controllerData, true);

    /// <summary>
    /// The first parameter of each recorded sendWeblink notification is the URL the UI was asked to
    /// open.
    /// </summary>
    private static IEnumerable<string?> Weblinks(UiClient ui) =>
        ui.Notifications.Where(n => n.Method == "sendWeblink").Select(n => (string?)n.Params[0]);

    [Fact]
    public async Task AnEntitledAppOpensInTheUiAtOnceOrAfterItsRemedyWhileAnUnknownOneIsRefused()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData, c => c.Sites[0]["apps"] = new JsonObject
        {
            ["wiki"] = new JsonObject { ["name"] = "Wiki", ["url"] = "https://wiki.site-a.internal/" },
            ["payroll"] = new JsonObject
            {
                ["name"] = "Payroll", ["url"] = "https://payroll.site-a.internal/", ["remedies"] = new JsonArray(new JsonObject
                {
                    ["type"] = "reason", ["active"] = true,
                    ["params"] = new JsonObject { ["message"] = "Why?", ["actionIdentifier"] = "payroll-reason", ["claimSuffix"] = "payroll" }
                })
            }
        });
        await using var host = new AppHost();
        // The UI client comes up with the controller's profile, then signs in with the same
        // credentials the service tests use.
        var ui = await host.ReadyWithProfileAsync(controller.ProfileLink(ControllerHost.Provider));
        await ui.ResultAsync("loginCredentialsAsync", "alice", "alice-password");
        // One shortcut is expected for each app in site-a's entitlements.
        await ui.StateAsync(s => s["Shortcuts"]!.AsArray().Count == 2);

        await ui.ResultAsync("appTriggeredAsync", "wiki");
        // The wiki app has no remedies, so triggering it alone is enough for its link to reach the
        // UI.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(Weblinks(ui).Contains("https://wiki.site-a.internal/")));

        await ui.ResultAsync("appTriggeredAsync", "payroll");
        // Payroll instead raises a RemedyAction naming the app, and its link must not appear
        // before the reason is answered.
        var state = await ui.StateAsync(s => UiClient.Action(s, "RemedyAction") != null);
        Assert.Equal("Payroll", (string?)UiClient.Action(state, "RemedyAction")!["Details"]!["Properties"]!["DisplayName"]);
        Assert.DoesNotContain("https://payroll.site-a.internal/", Weblinks(ui));
        // The reason is answered with the action's Id, after which the payroll link is expected to
        // be sent.
        await ui.ResultAsync("respondReasonAsync", (string)UiClient.Action(state, "RemedyAction")!["Id"]!, "month-end");
        await ServiceHost.EventuallyAsync(() => Task.FromResult(Weblinks(ui).Contains("https://payroll.site-a.internal/")));

        await ui.ResultAsync("appTriggeredAsync", "gone");
        // An app identifier that is not in the entitlements yields an UnsupportedShortcutAction
        // instead of a link.
        await ui.StateAsync(s => UiClient.Action(s, "UnsupportedShortcutAction") != null);
    }
}
