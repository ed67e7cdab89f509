/*
 * Gives the service a controller profile link through send-config and checks the outcome through
 * its status and stored files. A valid link becomes the selected profile, named from host and
 * provider, and the controller's CA is stored in a file named after the hostname. A link whose
 * fingerprints are in swapped order is still accepted through the next CA. A wrong fingerprint or
 * provider leaves nothing behind, and a controller that is down is retried until the profile can
 * be created.
 */
using System.Text;
using ControllerStandIn;
using Shared.Client.Resources;

namespace Client.Tests;

/// <summary>
/// send-config with a link to the controller stand-in, through the started service.
/// </summary>
public sealed class ProfileCreationTests : IDisposable
{
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;

    public void Dispose() => Directory.Delete(_controllerData, true);

    private static string CaFileOf(ServiceHost host, string hostname) =>
        Path.Combine(host.DataDirectory, "secure", "ca", Convert.ToHexStringLower(Encoding.UTF8.GetBytes(hostname)));

    [Fact]
    public async Task ALinkBecomesTheSelectedProfileWithItsCaPinnedAndSurvivesARestartWithAManagedAppConfig()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData);
        // A data directory of the test's own, so that a second ServiceHost can restart on the same
        // data after the first is disposed.
        var dataDirectory = Directory.CreateTempSubdirectory("client-test-").FullName;
        try
        {
            // The first host is disposed when this block ends, before the restart.
            await using (var host = new ServiceHost(dataDirectory))
            {
                await host.ResultAsync("send-config", new { ProfileLink = controller.ProfileLink(ControllerHost.Provider) });

                await ServiceHost.EventuallyAsync(async () => await host.StatusAsync("Profile") == "127.0.0.1-local");
                // The pinned file holds exactly the CA's Base64 PEM.
                Assert.Equal(controller.Ca.Base64Pem, await File.ReadAllTextAsync(CaFileOf(host, "127.0.0.1")));
            }

            // A managed app config that names no profile link leaves the configured one as it is.
            await File.WriteAllTextAsync(Path.Combine(dataDirectory, "managed-app-config.json"),
                "{\"ag_use_safari_for_external_authentication\": \"true\"}");
            await using var restarted = new ServiceHost(dataDirectory);
            // After the restart the profile comes back and get-config still returns the original
            // link.
            await ServiceHost.EventuallyAsync(async () => await restarted.StatusAsync("Profile") == "127.0.0.1-local");
            Assert.Equal(controller.ProfileLink(ControllerHost.Provider), (string?)(await restarted.ResultAsync("get-config"))["ProfileLink"]);
        }
        finally
        {
            // Removes the data directory even when an assertion failed.
            Directory.Delete(dataDirectory, true);
        }
    }

    [Fact]
    public async Task ALinkWithTheNextCaFingerprintIsTakenWhenTheCurrentOneDoesNotMatch()
    {
        // NextCa gives the controller a second CA, whose fingerprint the generated link carries as
        // nextFingerprint.
        await using var controller = await ControllerHost.StartAsync(_controllerData, c => c.NextCa = true);
        await using var host = new ServiceHost();
        // Swapping the two values makes the link's current fingerprint the next CA's; the profile
        // must still be created.
        var link = controller.ProfileLink(ControllerHost.Provider)
            .Replace($"fingerprint={controller.Ca.Fingerprint}&nextFingerprint={controller.NextCa!.Fingerprint}",
                $"fingerprint={controller.NextCa.Fingerprint}&nextFingerprint={controller.Ca.Fingerprint}");

        await host.ResultAsync("send-config", new { ProfileLink = link });

        await ServiceHost.EventuallyAsync(async () => await host.StatusAsync("Profile") == "127.0.0.1-local");
    }

    [Theory]
    [InlineData("fingerprint", DisplayMessages.InvalidCertificateError)]
    [InlineData("idp", DisplayMessages.InvalidIdentityProvider)]
    public async Task AWrongFingerprintOrProviderLeavesNoProfileAndSaysWhy(string wrongPart, string message)
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData);
        await using var host = new ServiceHost();
        var link = controller.ProfileLink(ControllerHost.Provider);
        // idp=nobody names a provider the controller does not have; the other case replaces the CA
        // fingerprint with a well-formed 64-character value that is not the CA's.
        link = wrongPart == "idp"
            ? link.Replace("idp=local", "idp=nobody")
            : link.Replace(controller.Ca.Fingerprint, new string('0', 64));

        await host.ResultAsync("send-config", new { ProfileLink = link });

        // Each failure gives its own message, and it leaves neither a profile nor a pinned CA
        // file.
        await ServiceHost.EventuallyAsync(async () => await host.StatusAsync("Error") == message);
        Assert.Null(await host.StatusAsync("Profile"));
        Assert.False(File.Exists(CaFileOf(host, "127.0.0.1")));
    }

    [Fact]
    public async Task WhileTheControllerIsDownTheServiceKeepsTryingAndCreatesTheProfileOnceItIsUp()
    {
        // A port chosen up front, so that a controller started later listens at the same address
        // as the link.
        var config = ControllerHost.Config(_controllerData, c => c.Port = FreePort());
        string link;
        // This controller runs only long enough to build the link, so the service is then given a
        // link to a closed port.
        await using (var first = await ControllerServer.StartAsync(config))
        {
            link = first.ProfileLink(ControllerHost.Provider);
        }

        await using var host = new ServiceHost();
        await host.ResultAsync("send-config", new { ProfileLink = link });
        // While the controller is down the service reports the localised connection failure.
        await ServiceHost.EventuallyAsync(async () => await host.StatusAsync("Error") == I18NHelper.Localize("Exception.ConnectionFail"));

        // The new controller starts on the same port, and the service creates the profile without
        // another send-config, within a limit of 40.
        await using var controller = await ControllerServer.StartAsync(config);

        await ServiceHost.EventuallyAsync(async () => await host.StatusAsync("Profile") == "127.0.0.1-local", 40);
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free loopback port, which is read and
    /// released before it is returned.
    /// </summary>
    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
