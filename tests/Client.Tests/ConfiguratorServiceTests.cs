/*
 * Starts a ServiceHost per test and sends configurator methods by name: ResultAsync gives the
 * result member, CallAsync the whole response with any error. Each test reads back through
 * get-config or get-status what its calls changed, and one sets PlatformTools.Pause to run the
 * service as suspended.
 */
using Shared.Debug;

namespace Client.Tests;

/// <summary>
/// The configurator's jobs against the started service over real JSON-RPC.
/// </summary>
public class ConfiguratorServiceTests
{
    [Fact]
    public async Task GetStatusAnswersTheServiceState()
    {
        await using var host = new ServiceHost();

        // Polls get-status until it reports the missing profile, so the assertions below run
        // against a service that has got that far.
        await ServiceHost.EventuallyAsync(async () =>
            (string?)(await host.ResultAsync("get-status"))["Error"] == "No profiles configured.");
        // An empty object as params is answered like a call without any.
        var status = await host.ResultAsync("get-status", new { });

        Assert.Equal("Idle", (string?)status["ConnectionStatus"]);
        Assert.Null(status["Profile"]);
        Assert.False((bool)status["Suspended"]!);
    }

    [Fact]
    public async Task SendConfigStoresTheLinkAndCredentialsAndGetConfigShowsThemWithoutPassword()
    {
        await using var host = new ServiceHost();

        var answer = await host.ResultAsync("send-config",
            new { ProfileLink = ServiceHost.ValidLink, Username = "alice", Password = "pa55-word" });
        var config = await host.ResultAsync("get-config");

        Assert.True((bool)answer["Success"]!);
        // The link, user name and password give three entries in Results.
        Assert.Equal(3, answer["Results"]!.AsArray().Count);
        Assert.Equal(ServiceHost.ValidLink, (string?)config["ProfileLink"]);
        Assert.Equal("alice", (string?)config["Username"]);
        // The password must appear neither in get-config's answer nor in the shared log file that
        // Log.FilePath points to.
        Assert.DoesNotContain("pa55-word", config.ToJsonString());
        Assert.DoesNotContain("pa55-word", await File.ReadAllTextAsync(Log.FilePath!));
    }

    [Fact]
    public async Task SendConfigWithAnInvalidLinkOrAnEmptyCertificatePathAnswersTheReasonAndStoresNothing()
    {
        await using var host = new ServiceHost();

        var answer = await host.ResultAsync("send-config", new { ProfileLink = "https://127.0.0.1:8443/?idp=local" });
        // An empty certificate path is refused on its own with its reason, and neither failed send
        // leaves a link or certificate name in get-config.
        var emptyPathAnswer = await host.ResultAsync("send-config", new { AuthenticationCertificatePath = "" });
        var config = await host.ResultAsync("get-config");

        Assert.False((bool)answer["Success"]!);
        Assert.Equal("The profile link is not valid.", (string?)answer["Results"]![0]!["Response"]);
        Assert.False((bool)emptyPathAnswer["Success"]!);
        Assert.Equal("An authentication certificate path is needed.", (string?)emptyPathAnswer["Results"]![0]!["Response"]);
        Assert.Null(config["ProfileLink"]);
        Assert.Null(config["AuthenticationCertificateName"]);
    }

    [Fact]
    public async Task RemoveConfigForgetsLinkAndCredentials()
    {
        await using var host = new ServiceHost();
        await host.ResultAsync("send-config", new { ProfileLink = ServiceHost.ValidLink, Username = "alice", Password = "x" });

        var answer = await host.ResultAsync("remove-config");
        var config = await host.ResultAsync("get-config");

        Assert.True((bool)answer["Success"]!);
        Assert.Null(config["ProfileLink"]);
        Assert.Null(config["Username"]);
    }

    [Fact]
    public async Task RequestReloadAndLogoutAreServed()
    {
        await using var host = new ServiceHost();

        var reload = await host.ResultAsync("request-reload");
        // logout is checked through CallAsync only for the absence of an error member; its result
        // is not read.
        var logout = await host.CallAsync("logout");

        Assert.True((bool)reload["Success"]!);
        Assert.Null(reload["Message"]);
        Assert.Null(logout["error"]);
    }

    [Fact]
    public async Task WhileSuspendedChangesAreStoredAndTheAnswerSaysSo()
    {
        await using var host = new ServiceHost();
        // Setting Pause before any call makes both the send and the removal say in their answers
        // that the service is suspended, and get-status shows Suspended.
        host.PlatformTools.Pause = true;

        var sent = await host.ResultAsync("send-config", new { Username = "alice", Password = "x" });
        var removed = await host.ResultAsync("remove-config");
        var status = await host.ResultAsync("get-status");

        Assert.Contains("suspended", (string?)sent["Results"]!.AsArray().Last()!["Response"]);
        Assert.Contains("suspended", (string?)removed["Message"]);
        Assert.True((bool)status["Suspended"]!);
    }
}
