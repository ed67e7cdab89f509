using System.Text.Json.Nodes;
using GatewayStandIn;

namespace Client.Tests;

/// <summary>
/// The signed-in service reaches its sites through the gateway stand-in.
/// </summary>
public sealed class SiteTests : IDisposable
{
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;

    public void Dispose() => Directory.Delete(_controllerData, true);

    [Fact]
    public async Task AnEntitledSiteIsConnectedThroughItsGatewayAndRemoveConfigClosesTheTunnel()
    {
        await using var gateway = GatewayServer.Start(_controllerData);
        await using var controller = await ControllerHost.StartAsync(_controllerData, c =>
            c.Sites[0]["gateways"] = new JsonArray(new JsonObject
            {
                ["name"] = "gateway-a", ["host"] = $"127.0.0.1:{gateway.Port}", ["vpn_protocol"] = "Tcp", ["weight"] = 100
            }));
        await using var host = new ServiceHost();

        await host.ResultAsync("send-config",
            new { ProfileLink = controller.ProfileLink(ControllerHost.Provider), Username = "alice", Password = "alice-password" });

        await ServiceHost.EventuallyAsync(async () =>
        {
            var sites = (await host.ResultAsync("get-status"))["Sites"]!.AsArray();
            return sites.Count == 1 && (string?)sites[0]!["State"] == "Connected" && (string?)sites[0]!["Gateway"] == "gateway-a";
        }, 20);
        Assert.Equal(1, gateway.ConnectionCount);

        await host.ResultAsync("remove-config");
        await ServiceHost.EventuallyAsync(() => Task.FromResult(gateway.ConnectionCount == 0), 15);
    }
}
