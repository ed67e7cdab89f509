namespace Client.Tests;

/// <summary>
/// The client update that the controller offers: downloaded in the background, started by the user.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// A per-instance temp directory holds the controller data and the update script, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;

    public void Dispose() => Directory.Delete(_controllerData, true);

    private async Task<(ControllerStandIn.ControllerServer, AppHost, UiClient)> SignInAsync(string updateFile)
    {
        var controller = await ControllerHost.StartAsync(_controllerData, c => c.ClientUpdateFile = updateFile);
        var host = new AppHost();
        var ui = await host.ReadyWithProfileAsync(controller.ProfileLink(ControllerHost.Provider));
        await ui.ResultAsync("loginCredentialsAsync", "alice", "alice-password");
        return (controller, host, ui);
    }

    [Fact]
    public async Task TheOfferedUpdateIsDownloadedAndRunsWhenTheUserStartsIt()
    {
        var script = Path.Combine(_controllerData, "update.sh");
        // The script writes a marker named updated beside itself, so the marker appearing under
        // the host's update directory shows that the copy there was run.
        await File.WriteAllTextAsync(script, "#!/bin/sh\ndate > \"$(dirname \"$0\")/updated\"\n");
        var (controller, host, ui) = await SignInAsync(script);
        await using var _ = controller;
        await using var __ = host;

        await ui.StateAsync(s => (bool)s["Settings"]!["HasPendingVersionUpdate"]!);
        Assert.Equal(true, (bool?)await ui.ResultAsync("respondClientUpdateAsync"));
        await ServiceHost.EventuallyAsync(() => Task.FromResult(File.Exists(Path.Combine(host.DataDirectory, "update", "updated"))));
    }

    [Fact]
    public async Task AMissingUpdateIsAnErrorInTheStateAndNothingToStart()
    {
        var (controller, host, ui) = await SignInAsync(Path.Combine(_controllerData, "missing.sh"));
        await using var _ = controller;
        await using var __ = host;

        // The wait requires both the update error and the signed-in username before the call is
        // made.
        await ui.StateAsync(s => (bool)s["Update"]!["HasError"]! && (string?)s["Session"]!["Username"] == "alice");
        Assert.Equal("No client update has been downloaded.", (string?)await ui.ResultAsync("respondClientUpdateAsync"));
    }
}
