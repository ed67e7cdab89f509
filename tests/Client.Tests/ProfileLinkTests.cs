/*
 * Checks UrlFormatter.ValidateControllerUrl on its own: the address it returns, the fields it
 * fills from the link's query, and the user-facing message of the UrlException it throws for
 * malformed links and for links to a collective whose fingerprint is passed in as
 * admin-controlled.
 */
using Shared.Client.Resources;
using Shared.Client.Url;

namespace Client.Tests;

public class ProfileLinkTests
{
    /// <summary>
    /// A 64-character upper-case hex value; the parsed config holds it in lower case.
    /// </summary>
    private const string Fingerprint = "A1B2C3D4E5F60718293A4B5C6D7E8F90A1B2C3D4E5F60718293A4B5C6D7E8F90";

    [Fact]
    public void ALinkGivesTheControllerAddressAndTheProfile()
    {
        // The returned address has no query, idp is URL-decoded (%20 becomes a space), and spaName
        // and spaKey become the Spa name and key.
        var url = UrlFormatter.ValidateControllerUrl(
            $"https://ctl.example:8443/base?idp=Local%20Users&fingerprint={Fingerprint}&nextFingerprint={Fingerprint}&profile=Work&spaName=k1&spaKey=c2VjcmV0",
            null, out var config);

        Assert.Equal(new Uri("https://ctl.example:8443/base"), url);
        Assert.Equal("Local Users", config.IdentityProviderName);
        Assert.Equal(Fingerprint.ToLowerInvariant(), config.CaFingerprint);
        Assert.Equal(Fingerprint.ToLowerInvariant(), config.NextCaFingerprint);
        Assert.Equal("Work", config.ProfileName);
        Assert.Equal("k1", config.Spa!.Name);
        Assert.Equal("c2VjcmV0", config.Spa.Key);
    }

    /// <summary>
    /// In order: not a URL, http instead of https, no idp, no fingerprint, a short fingerprint, and
    /// a malformed nextFingerprint.
    /// </summary>
    [Theory]
    [InlineData("not a link")]
    [InlineData("http://ctl.example/?idp=local&fingerprint=" + Fingerprint)]
    [InlineData("https://ctl.example/?fingerprint=" + Fingerprint)]
    [InlineData("https://ctl.example/?idp=local")]
    [InlineData("https://ctl.example/?idp=local&fingerprint=abc")]
    [InlineData("https://ctl.example/?idp=local&fingerprint=" + Fingerprint + "&nextFingerprint=xyz")]
    public void AMalformedLinkIsRefusedAsInvalid(string link)
    {
        // Every malformed link gives the same InvalidControllerUrl message.
        var e = Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl(link, null, out _));

        Assert.Equal(DisplayMessages.InvalidControllerUrl, e.UserFriendlyError);
    }

    [Fact]
    public void ALinkToACollectiveThatControlsItsProfilesIsRefused()
    {
        // The second argument lists admin-controlled fingerprints in lower case; a link carrying
        // one of them is refused with a message of its own.
        var e = Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl(
            $"https://ctl.example/?idp=local&fingerprint={Fingerprint}", [Fingerprint.ToLowerInvariant()], out _));

        Assert.Equal(DisplayMessages.ProfilesControlledByAdmin, e.UserFriendlyError);
    }
}
