using ControllerStandIn;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Client.Tests;

/// <summary>
/// The controller's REST link over the native TLS socket, against the stand-in.
/// </summary>
public sealed class ControllerLinkTests : IDisposable
{
    private readonly string _controllerData = Directory.CreateTempSubdirectory("controller-test-").FullName;
    private static readonly DeviceInfo Device = new() { DeviceId = "test-device", Hostname = "test" };

    public void Dispose() => Directory.Delete(_controllerData, true);

    private static ControllerFetcher Fetcher(ControllerServer controller) =>
        new(RestFetcherFactory.Create(new Uri($"https://127.0.0.1:{controller.Port}"), controller.Ca.Base64Pem, null, null, 10), "127.0.0.1");

    private static CredentialProvider Credentials(string username, string password) => new()
    {
        Name = ControllerHost.Provider,
        Credentials = new Credentials(username, SecureBytes.FromString(password))
    };

    [Fact]
    public async Task APinnedConnectionRefusesAControllerServingAnotherCa()
    {
        await using var controller = await ControllerHost.StartAsync(_controllerData);
        using var otherCa = CertificateAuthority.LoadOrCreate(Path.Combine(_controllerData, "other"), "ca");
        var url = new ControllerUrl(new Uri($"https://127.0.0.1:{controller.Port}"));
        var coreApi = new ControllerCoreApi(new OverrideSrcIpProvider(), 10);

        // The refused first attempt leaves the same ControllerCoreApi usable: a second
        // InitializeAsync with the right CA succeeds and IsInitialized turns true.
        var refused = await Assert.ThrowsAsync<CertificateInvalidException>(() => coreApi.InitializeAsync(url, otherCa.Base64Pem));
        await coreApi.InitializeAsync(url, controller.Ca.Base64Pem);

        Assert.True(refused.InvalidCa);
        Assert.True(coreApi.IsInitialized);
        Assert.Equal(controller.Ca.Fingerprint, (await coreApi.GetCaCertificateAsync(url)).GetSha256ThumbprintLower());
    }

    [Fact]
    public async Task ErrorStatusesBecomeTheExceptionsTheCallersCatch()
    {
        // LicensedUsers 0 still lets alice get a claims token but makes AuthorizeAsync throw
        // HttpLicenseException.
        await using var controller = await ControllerHost.StartAsync(_controllerData, c => c.LicensedUsers = 0);
        using var fetcher = Fetcher(controller);
        await fetcher.ConnectAsync();
        var claimsToken = (await fetcher.GetClaimsTokenAsync(Credentials("alice", "alice-password"), Device, null, null)).ClaimsToken!;

        // An unknown provider name gives null rather than an exception.
        Assert.Null(await fetcher.GetProviderByNameAsync("nobody"));
        await Assert.ThrowsAsync<HttpUnauthorizedException>(() => fetcher.GetClaimsTokenAsync(Credentials("alice", "wrong"), Device, null, null));
        // bob's password-only sign-in throws HttpPreconditionFailedException, whose body read as
        // OnBoardingRestErrorContract must say OtpRequired.
        var otp = await Assert.ThrowsAsync<HttpPreconditionFailedException>(() =>
            fetcher.GetClaimsTokenAsync(Credentials("bob", "bob-password"), Device, null, null));
        await Assert.ThrowsAsync<HttpLicenseException>(() => fetcher.AuthorizeAsync(claimsToken, null));
        await Assert.ThrowsAsync<HttpNotFoundException>(() => fetcher.GetNextCaCertificateAsync(claimsToken));

        Assert.Equal("alice", claimsToken.Info.Username);
        Assert.True(otp.Body.ToObject<OnBoardingRestErrorContract>()!.OtpRequired);
    }
}
