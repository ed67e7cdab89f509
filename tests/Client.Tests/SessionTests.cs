/*
 * Runs the headless service against a controller started for each test and drives it only through
 * JSON-RPC calls, then checks the service's status together with the controller's request counts
 * per path. Each test starts the controller, then a ServiceHost, sends credentials with
 * send-config and waits with EventuallyAsync, since sign-in, refreshes and sign-outs happen on the
 * service's own loop. Because await using disposes in reverse order, the host stops before the
 * controller, and Dispose removes the controller directory afterwards.
 */
using ControllerStandIn;
using Shared.Client.Resources;

namespace Client.Tests;

/// <summary>
/// The headless service's session against the controller stand-in: it signs in by itself with the
/// configured credentials, stays signed in and signs out.
/// </summary>
public sealed class SessionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own controller directory,
    /// which Dispose deletes recursively.
    /// </summary>
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;

    public void Dispose() => Directory.Delete(_controllerData, true);

    /// <summary>
    /// ResultAsync fails the test only if the answer holds an error, so this checks that the config
    /// was accepted, not that sign-in worked.
    /// </summary>
    private static async Task ConfigureAsync(ServiceHost host, ControllerServer controller, string password = "alice-password") =>
        await host.ResultAsync("send-config",
            new { ProfileLink = controller.ProfileLink(ControllerHost.Provider), Username = "alice", Password = password });

    /// <summary>
    /// Signed in: connecting while the sites' tunnels come up (these sites have no gateway), or connected.
    /// </summary>
    private static Task SignedInAsync(ServiceHost host, string user = "alice") =>
        ServiceHost.EventuallyAsync(async () =>
        {
            // Both the connection state and the user must match in the same answer; the wait
            // allows 20 seconds, which is 200 polls at 100 ms.
            var status = await host.ResultAsync("get-status");
            return (string?)status["ConnectionStatus"] is "Connecting" or "Connected" && (string?)status["User"] == user;
        }, 20);

    /// <summary>
    /// A path the controller never saw reads as 0, so tests can assert that a request was never
    /// made.
    /// </summary>
    private static int Count(ControllerServer controller, string path) => controller.RequestCounts.GetValueOrDefault(path);

    [Fact]
    public async Task TheServiceSignsInByItselfAndShowsItsSitesWhileDeviceScriptsAreDropped()
    {
        // The controller offers one device script; the final assertion expects its download path
        // never to be requested.
        await using var controller = await ControllerHost.StartAsync(_controllerData,
            c => c.DeviceScripts = new Dictionary<string, string> { ["check.sh"] = "echo compliant" });
        await using var host = new ServiceHost();

        await ConfigureAsync(host, controller);

        await SignedInAsync(host);
        // The sites show once the session has its site config, a moment after it signed in.
        System.Text.Json.Nodes.JsonNode status = null!;
        // The lambda stores the answer that met the condition, so the assertions below read that
        // same status and not a later one.
        await ServiceHost.EventuallyAsync(async () => (status = await host.ResultAsync("get-status"))["Sites"]!.AsArray().Count > 0);
        Assert.Equal("site-a", (string?)status["Sites"]![0]!["Name"]);
        Assert.Single(status["Sites"]!.AsArray());
        // One file under secure/client-certificates and one CSR request show that sign-in produced
        // exactly one client certificate.
        Assert.Single(Directory.GetFiles(Path.Combine(host.DataDirectory, "secure", "client-certificates")));
        Assert.Equal(1, Count(controller, "/certificate-authority/csr/client/"));
        Assert.Equal(0, Count(controller, "/device-scripts/download"));
    }

    [Fact]
    public async Task AWrongPasswordLeavesTheSessionSignedOutWithTheReasonUntilACorrectOneIsSent()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData);
        await using var host = new ServiceHost();

        await ConfigureAsync(host, controller, "wrong");

        // The reason reaches the status as the InvalidPassword message, and no /authorization/
        // request shows the failure came before authorization.
        await ServiceHost.EventuallyAsync(async () => await host.StatusAsync("Error") == DisplayMessages.InvalidPassword);
        Assert.Null(await host.StatusAsync("User"));
        Assert.Equal(0, Count(controller, "/authorization/"));

        // This config leaves out ProfileLink; the test expects the earlier profile to stay and the
        // new password to be used.
        await host.ResultAsync("send-config", new { Username = "alice", Password = "alice-password" });
        await SignedInAsync(host);
    }

    [Fact]
    public async Task LogoutKeepsTheCredentialsAndSignsInAgainWhileRemoveConfigSignsOut()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData);
        await using var host = new ServiceHost();
        await ConfigureAsync(host, controller);
        await SignedInAsync(host);

        // CallAsync does not check the answer for an error, unlike ResultAsync.
        await host.CallAsync("logout");
        // The first /authentication/ request was the initial sign-in, so a count of 2 means the
        // service signed in again with the kept credentials.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(Count(controller, "/authentication/") == 2));
        await SignedInAsync(host);

        await host.ResultAsync("remove-config");
        await ServiceHost.EventuallyAsync(async () => await host.StatusAsync("ConnectionStatus") == "Idle");
        Assert.Null(await host.StatusAsync("User"));
        await ServiceHost.EventuallyAsync(() => Task.FromResult(Count(controller, "/authentication/logout/") >= 1));
    }

    [Fact]
    public async Task TheControllerLoopRefreshesTheClaimsTokenFetchesEntitlementsAgainAndTakesTheNextCa()
    {
        // Token lifetimes of 33 and 34 seconds make the refresh and a second authorization
        // expected within the 20-second wait below.
        await using var controller = await ControllerHost.StartAsync(_controllerData, c =>
        {
            c.NextCa = true;
            c.ClaimsTokenLifetimeSeconds = 33;
            c.EntitlementTokenLifetimeSeconds = 34;
        });
        await using var host = new ServiceHost();
        await ConfigureAsync(host, controller);
        await SignedInAsync(host);

        await ServiceHost.EventuallyAsync(() => Task.FromResult(
            Count(controller, "/authentication/refresh-token") >= 1 && Count(controller, "/authorization/") >= 2), 20);
        Assert.Single(Directory.GetFiles(Path.Combine(host.DataDirectory, "secure", "next-ca")));
        // Still a single /authentication/ request: the renewal went through refresh-token rather
        // than a fresh sign-in.
        Assert.Equal(1, Count(controller, "/authentication/"));
        await SignedInAsync(host);
    }

    [Fact]
    public async Task TheControllersInactivityTimeoutSignsTheIdleSessionOut()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData, c => c.InactivityTimeoutMinutes = 1);
        await using var host = new ServiceHost();
        await ConfigureAsync(host, controller);
        await SignedInAsync(host);

        // The timeout is one minute, so a 75-second wait leaves 15 seconds of margin; the session
        // is then expected to sign in again.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(Count(controller, "/authentication/logout/") >= 1), 75);
        await SignedInAsync(host);
    }
}
