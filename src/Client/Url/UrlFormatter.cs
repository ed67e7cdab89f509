using System.Text.RegularExpressions;
using System.Web;
using Shared.Client.Resources;
using Shared.Client.Spa;

namespace Shared.Client.Url;

/// <summary>
/// A profile link is the controller's https address with the profile in its query:
/// https://host[:port][/path]?idp=NAME&amp;fingerprint=HEX[&amp;nextFingerprint=HEX][&amp;profile=NAME][&amp;spaName=NAME&amp;spaKey=KEY]
/// where each fingerprint is the SHA-256 of a CA certificate in 64 hex digits.
/// </summary>
public static partial class UrlFormatter
{
    /// <summary>
    /// The client's own URL scheme, which the browser opens and the UI hands on with setMimeUrlAsync.
    /// </summary>
    public const string ClientScheme = "zta-client";

    /// <summary>
    /// The identity provider's response in a link of the client's scheme
    /// (zta-client://saml?response=...), else null.
    /// </summary>
    public static string? SamlResponse(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == ClientScheme && uri.Host == "saml"
            ? HttpUtility.ParseQueryString(uri.Query)["response"]
            : null;

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex FingerprintPattern();

    /// <summary>
    /// Returns the controller's address and fills urlConfig. A link whose CA fingerprint belongs to a
    /// collective that controls its profiles is refused.
    /// </summary>
    public static Uri ValidateControllerUrl(string url, IEnumerable<string>? profilesControlledByAdminCollectives,
        out UrlConfig urlConfig)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new UrlException("The profile link is not an https address.", DisplayMessages.InvalidControllerUrl);
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        var identityProviderName = query["idp"];
        var caFingerprint = query["fingerprint"];
        var nextCaFingerprint = query["nextFingerprint"];

        if (string.IsNullOrWhiteSpace(identityProviderName))
        {
            throw new UrlException("The profile link names no identity provider.", DisplayMessages.InvalidControllerUrl);
        }

        if (caFingerprint == null || !FingerprintPattern().IsMatch(caFingerprint) ||
            (nextCaFingerprint != null && !FingerprintPattern().IsMatch(nextCaFingerprint)))
        {
            throw new UrlException("The profile link has no valid CA fingerprint.", DisplayMessages.InvalidControllerUrl);
        }

        caFingerprint = caFingerprint.ToLowerInvariant();
        if (profilesControlledByAdminCollectives?.Contains(caFingerprint, StringComparer.OrdinalIgnoreCase) == true)
        {
            throw new UrlException("The collective of the profile link controls its profiles.",
                DisplayMessages.ProfilesControlledByAdmin);
        }

        var spaName = query["spaName"];
        urlConfig = new UrlConfig
        {
            IdentityProviderName = identityProviderName,
            CaFingerprint = caFingerprint,
            NextCaFingerprint = nextCaFingerprint?.ToLowerInvariant(),
            ProfileName = query["profile"],
            Spa = spaName == null ? null : new SpaConfig { Name = spaName, Key = query["spaKey"] }
        };

        return new UriBuilder(uri) { Query = "", Fragment = "" }.Uri;
    }
}
