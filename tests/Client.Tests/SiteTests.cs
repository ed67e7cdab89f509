/*
 * Checks how the signed-in service deploys, replaces, suspends and moves site tunnels, using
 * gateway servers that share the controller's directory. Most tests write site-a's gateways
 * through StartControllerAsync, sign in with ConnectAsync, then change the controller config, a
 * resolver file, gateway health or a TUN driver, and wait on gateway counters, the status or the
 * driver's call list. With the TUN driver the sites are deployed through the driver and the
 * gateway gets no connection. The last test exercises the TCP client factory's connection timeout
 * on its own.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using GatewayStandIn;
using Shared.Debug;

namespace Client.Tests;

/// <summary>
/// The signed-in service reaches its sites through the gateway stand-in.
/// </summary>
public sealed class SiteTests : IDisposable
{
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;

    public void Dispose() => Directory.Delete(_controllerData, true);

    /// <summary>
    /// Replaces site-a's gateways with one TCP entry per tuple on loopback at that server's port,
    /// keeping the given order and weight.
    /// </summary>
    private static Task<ControllerStandIn.ControllerServer> StartControllerAsync(string data, params (string Name, GatewayServer Server, int Weight)[] gateways) =>
        ControllerHost.StartAsync(data, c =>
            c.Sites[0]["gateways"] = new JsonArray(gateways.Select(gateway => (JsonNode)new JsonObject
            {
                ["name"] = gateway.Name, ["host"] = $"127.0.0.1:{gateway.Server.Port}", ["vpn_protocol"] = "Tcp", ["weight"] = gateway.Weight
            }).ToArray()));

    /// <summary>
    /// The common case is a single gateway-a with weight 100.
    /// </summary>
    private static Task<ControllerStandIn.ControllerServer> StartControllerAsync(string data, GatewayServer gateway) =>
        StartControllerAsync(data, ("gateway-a", gateway, 100));

    /// <summary>
    /// Signs alice in and waits for site-a through gateway-a, and for the gateway's login when the
    /// tunnel ends there.
    /// </summary>
    private static async Task ConnectAsync(ServiceHost host, ControllerStandIn.ControllerServer controller, GatewayServer? gateway)
    {
        await host.ResultAsync("send-config",
            new { ProfileLink = controller.ProfileLink(ControllerHost.Provider), Username = "alice", Password = "alice-password" });
        await ServiceHost.EventuallyAsync(async () =>
        {
            var sites = (await host.ResultAsync("get-status"))["Sites"]!.AsArray();
            // Exactly one site must be listed, connected and placed on gateway-a.
            return sites.Count == 1 && (string?)sites[0]!["State"] == "Connected" && (string?)sites[0]!["Gateway"] == "gateway-a";
        }, 20);
        // Passing null skips the gateway login wait, as the TUN driver tests do because no tunnel
        // reaches the gateway there.
        if (gateway != null)
        {
            await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Logins.Contains("alice")), 20);
        }
    }

    [Fact]
    public async Task AnEntitledSiteIsConnectedThroughItsGatewayAndRemoveConfigClosesTheTunnel()
    {
        await using var gateway = GatewayServer.Start(_controllerData);
        await using var controller = await StartControllerAsync(_controllerData, gateway);
        await using var host = new ServiceHost();

        await ConnectAsync(host, controller, gateway);
        Assert.Equal(1, gateway.ConnectionCount);

        await host.ResultAsync("remove-config");
        // remove-config is expected to close the gateway connection within 15 seconds.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.ConnectionCount == 0), 15);
    }

    [Fact]
    public async Task ANewDeploymentWhileTheSiteIsConnectedReplacesItsTunnel()
    {
        await using var gateway = GatewayServer.Start(_controllerData);
        ControllerStandIn.ControllerConfig? config = null;
        await using var controller = await ControllerHost.StartAsync(_controllerData, c =>
        {
            // The config object is kept from the setup callback so the test can change site-a
            // while the controller runs.
            config = c;
            // A 40-second entitlement lifetime makes the service fetch entitlements again and see
            // the changed routes.
            c.EntitlementTokenLifetimeSeconds = 40;
            c.Sites[0]["gateways"] = new JsonArray(new JsonObject
            {
                ["name"] = "gateway-a", ["host"] = $"127.0.0.1:{gateway.Port}", ["vpn_protocol"] = "Tcp", ["weight"] = 100
            });
        });
        await using var host = new ServiceHost();
        await ConnectAsync(host, controller, gateway);

        config!.Sites[0]["routes"] = new JsonArray("10.11.0.0/16");
        // A second gateway login shows a new tunnel; a count of one connection afterwards shows
        // the old one was closed.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Logins.Count == 2), 30);
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.ConnectionCount == 1));
    }

    [Fact]
    public async Task WhatTheGatewayPushesReachesItsEffect()
    {
        await using var gateway = GatewayServer.Start(_controllerData);
        await using var controller = await StartControllerAsync(_controllerData, gateway);
        await using var host = new ServiceHost();
        await ConnectAsync(host, controller, gateway);

        await gateway.PushMethodAsync("app-update", new JsonObject
        {
            ["apps"] = new JsonObject { ["crm"] = new JsonObject { ["name"] = "CRM", ["url"] = "https://crm.site-a.internal/" } }
        });
        // The pushed app must land in the service's shortcut store before the remaining pushes are
        // sent.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(host.StatusProvider.AppShortcutStore.StoredAppExists("crm")));
        await gateway.PushMethodAsync("display-message", new JsonObject { ["message"] = "Update your browser.", ["actionIdentifier"] = "a1" });
        await gateway.PushMethodAsync("send-logs", new JsonObject { ["id"] = "log-1", ["hostname"] = "127.0.0.1" });
        await gateway.PushMethodAsync("otel-config", new JsonObject { ["collectorIpv4"] = "127.0.0.1", ["collectorPort"] = gateway.Collector.Port });

        await ServiceHost.EventuallyAsync(() => Task.FromResult(host.StatusProvider.GetPendingConsumerActions()
            .OfType<Shared.Client.Logic.Components.Ui.ProviderActions.RemedyAction>()
            .Any(action => action.Remedy.Message == "Update your browser.")));
        // The send-logs push is expected to upload log-1.zip to the controller, and its
        // shortcuts.json must already hold the app pushed above.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(File.Exists(Path.Combine(controller.LogsDirectory, "log-1.zip"))), 20);
        using (var logs = System.IO.Compression.ZipFile.OpenRead(Path.Combine(controller.LogsDirectory, "log-1.zip")))
        {
            Assert.Contains("https://crm.site-a.internal/", new StreamReader(logs.GetEntry("shortcuts.json")!.Open()).ReadToEnd());
        }

        // After otel-config points the service at the collector, a trace containing the sign-in
        // completion span is expected within 30 seconds.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Collector.Traces.Any(body => body.Contains("\"signin.complete\""))), 30);
    }

    [Fact]
    public async Task OnATrustedNetworkTheTunnelsCloseAndLeavingItDeploysThemAndTheChangedDeviceClaimsRenewTheEntitlements()
    {
        var resolvConf = Path.Combine(_controllerData, "resolv.conf");
        // The resolver file starts without the trusted suffix, so the first connection is made off
        // the trusted network.
        await File.WriteAllTextAsync(resolvConf, "search home.example\n");
        await using var gateway = GatewayServer.Start(_controllerData);
        await using var controller = await ControllerHost.StartAsync(_controllerData, c =>
        {
            c.TrustedNetworkCheckDnsSuffix = "corp.example";
            c.Sites[0]["gateways"] = new JsonArray(new JsonObject
            {
                ["name"] = "gateway-a", ["host"] = $"127.0.0.1:{gateway.Port}", ["vpn_protocol"] = "Tcp", ["weight"] = 100
            });
        });
        await using var host = new ServiceHost(resolvConf: resolvConf);
        await ConnectAsync(host, controller, gateway);

        // Adding the trusted suffix to the search list is expected to suspend the session and
        // close the gateway connection.
        await File.WriteAllTextAsync(resolvConf, "search home.example corp.example\n");
        await ServiceHost.EventuallyAsync(async () => (bool)(await host.ResultAsync("get-status"))["Suspended"]! && gateway.ConnectionCount == 0, 45);

        // The authorization count is taken before leaving, so the last wait can detect a renewal
        // caused by the changed device claims.
        var authorizations = controller.RequestCounts["/authorization/"];
        await File.WriteAllTextAsync(resolvConf, "search office.example\n");
        // Leaving the trusted network is expected to redeploy: a second login on the gateway and
        // again one connection.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.Logins.Count == 2 && gateway.ConnectionCount == 1), 45);
        Assert.False((bool)(await host.ResultAsync("get-status"))["Suspended"]!);
        await ServiceHost.EventuallyAsync(() => Task.FromResult(controller.RequestCounts["/authorization/"] > authorizations), 20);
    }

    [Fact]
    public async Task TheGatewayOfAReachedSiteHearsOfTheSiteWhoseGatewayCannotBeReached()
    {
        await using var gateway = GatewayServer.Start(_controllerData);
        await using var controller = await ControllerHost.StartAsync(_controllerData, c =>
        {
            c.Users[0].Sites = ["site-a", "site-b"];
            // site-b's gateway uses a free port that nothing listens on, so only site-a can
            // connect.
            foreach (var (site, port) in new[] { (c.Sites[0], gateway.Port), (c.Sites[1], ServiceHost.FreePort()) })
            {
                site["gateways"] = new JsonArray(new JsonObject
                {
                    ["name"] = $"gateway-{site["name"]}", ["host"] = $"127.0.0.1:{port}", ["vpn_protocol"] = "Tcp", ["weight"] = 100
                });
            }
        });
        await using var host = new ServiceHost();
        await host.ResultAsync("send-config",
            new { ProfileLink = controller.ProfileLink(ControllerHost.Provider), Username = "alice", Password = "alice-password" });

        // The reachable gateway is expected to be told that site-b is unreachable, and the status
        // shows site-b as Unreachable.
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.UnreachableSites.Contains("site-b")), 30);
        Assert.Equal("Unreachable", (string?)(await host.ResultAsync("get-status"))["Sites"]!.AsArray()
            .First(site => (string?)site!["Name"] == "site-b")!["State"]);
    }

    [Fact]
    public async Task TheSiteMovesToAHealthierGatewayAndComesBackAfterADroppedTunnel()
    {
        await using var gatewayA = GatewayServer.Start(_controllerData);
        await using var gatewayB = GatewayServer.Start(_controllerData);
        // gateway-b is listed first with weight 0, and the test expects the first tunnel on
        // gateway-a with weight 100.
        await using var controller = await StartControllerAsync(_controllerData, ("gateway-b", gatewayB, 0), ("gateway-a", gatewayA, 100));
        await using var host = new ServiceHost();
        await ConnectAsync(host, controller, gatewayA);
        Assert.Equal(0, gatewayB.ConnectionCount);

        // After this AppHealth push from gateway-a, the test expects the site to log in on
        // gateway-b and leave gateway-a.
        await gatewayA.PushAsync(GatewayServer.AppHealth, [0, 0, 0, 0, 5, 0, 0, 0, 3]);
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gatewayB.Logins.Count == 1 && gatewayA.ConnectionCount == 0), 20);
        Assert.Equal("gateway-b", (string?)(await host.ResultAsync("get-status"))["Sites"]![0]!["Gateway"]);

        // Dropping gateway-b's connections should bring a second login there and one connection
        // again.
        gatewayB.DropConnections();
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gatewayB.Logins.Count == 2 && gatewayB.ConnectionCount == 1), 20);
    }

    [Fact]
    public async Task WithTheTunDriverTheSitesAreDeployedThroughItAndRemoveConfigUndeploysThem()
    {
        await using var driver = VpnDriverStandIn.VpnDriverServer.Start();
        await using var gateway = GatewayServer.Start(_controllerData);
        await using var controller = await StartControllerAsync(_controllerData, gateway);
        await using var host = new ServiceHost(tunDriverPort: driver.Port);

        await ConnectAsync(host, controller, null);
        // The driver must see hello, setloglevel and deploy as its first three calls in that
        // order, while the gateway gets no connection.
        Assert.Equal(["hello", "setloglevel", "deploy"], driver.Calls.Take(3));
        Assert.Equal(0, gateway.ConnectionCount);

        await host.ResultAsync("remove-config");
        await ServiceHost.EventuallyAsync(() => Task.FromResult(driver.Calls.Contains("undeploy")), 15);
    }

    [Fact]
    public async Task TheTunDriversPauseHoldsTheSessionAndADriverThatIsBackGetsTheSitesAgain()
    {
        // No await using here, because the test disposes this driver partway through and starts
        // another on the same port.
        var driver = VpnDriverStandIn.VpnDriverServer.Start();
        await using var gateway = GatewayServer.Start(_controllerData);
        await using var controller = await StartControllerAsync(_controllerData, gateway);
        await using var host = new ServiceHost(tunDriverPort: driver.Port);
        await ConnectAsync(host, controller, null);

        await driver.PauseAsync(true);
        // Pausing the driver is expected to suspend the session, and resuming it to clear
        // Suspended.
        await ServiceHost.EventuallyAsync(async () => (bool)(await host.ResultAsync("get-status"))["Suspended"]!);
        await driver.PauseAsync(false);
        await ServiceHost.EventuallyAsync(async () => !(bool)(await host.ResultAsync("get-status"))["Suspended"]!);

        var port = driver.Port;
        await driver.DisposeAsync();
        await Task.Delay(2000);
        // The predicate form of Assert.Single requires exactly one matching log line, so a
        // repeated report of the lost link would fail.
        Assert.Single(File.ReadLines(Log.FilePath!), line => line.Contains("The link to the VPN driver 'TUN Driver' is lost."));
        // A driver back on the same port is expected to receive deploy again while the user stays
        // signed in.
        await using var back = VpnDriverStandIn.VpnDriverServer.Start(port);
        await ServiceHost.EventuallyAsync(() => Task.FromResult(back.Calls.Contains("deploy")), 20);
        Assert.Equal("alice", await host.StatusAsync("User"));
    }

    [Fact]
    public async Task AConnectionToTheTunDriversPortThatIsRefusedOrNotAnsweredFailsWithinItsTimeout()
    {
        using var refused = new Shared.Service.TcpClientCommunicationFactory(ServiceHost.FreePort()).Create();
        // FreePort stops its listener before returning, so nothing listens on that port and the
        // connection is refused.
        await Assert.ThrowsAsync<IOException>(() => refused.ConnectAsync());

        // A listener whose backlog is full leaves the next connection unanswered.
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // A backlog of 0 with no Accept call lets the queued client below fill the queue.
        listener.Listen(0);
        var port = ((IPEndPoint)listener.LocalEndPoint!).Port;
        using var queued = new TcpClient();
        await queued.ConnectAsync(IPAddress.Loopback, port);
        using var unanswered = new Shared.Service.TcpClientCommunicationFactory(port).Create();
        // The factory's own timeout must throw IOException within 20 seconds; otherwise WaitAsync
        // throws TimeoutException, and ThrowsAsync requires the exact type.
        await Assert.ThrowsAsync<IOException>(() => Task.Run(() => unanswered.ConnectAsync()).WaitAsync(TimeSpan.FromSeconds(20)));
    }
}
