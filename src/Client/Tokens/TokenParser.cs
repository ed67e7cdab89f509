/*
 * Turns the controller's JWT strings into token objects and builds the device's own unsigned
 * token. ParseAuthorizationData parses each entitlement token with ParseEntitlementToken and the
 * claims token with ParseClaimsToken. Both of those read the Base64Url payload through
 * ReadPayload, and ParseJwt also checks the RS256 signature before it reads. A malformed token
 * always surfaces as a FormatException from ReadPayload. ParseClaimsToken alone turns that into
 * InvalidClaimsTokenException; the other methods let it through.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller's tokens are JWTs (RS256) with snake_case claims. The client reads their payload;
/// a gateway checks their signature.
/// </summary>
public static class TokenParser
{
    /// <summary>
    /// Null for no token; a token that is no JWT throws InvalidClaimsTokenException.
    /// </summary>
    public static ClaimsToken? ParseClaimsToken(string? token)
    {
        // An empty string is treated like null. It yields no token rather than an exception.
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        try
        {
            var payload = ReadPayload<ClaimsTokenPayload>(token);
            // Exp counts seconds since the Unix epoch and is turned into a UTC time; 3600 becomes
            // one hour after the epoch. A payload without exp leaves the expiration time null.
            return new ClaimsToken(token, new ClaimsTokenInfo
            {
                Username = payload.Username,
                DistinguishedName = payload.Dn,
                TokenId = payload.Jti,
                ExpirationTime = payload.Exp == null ? null : DateTimeOffset.FromUnixTimeSeconds(payload.Exp.Value).UtcDateTime
            });
        }
        catch (FormatException e)
        {
            // Only the message is kept; the original FormatException is not passed on as an inner
            // exception.
            throw new InvalidClaimsTokenException(e.Message);
        }
    }

    /// <summary>
    /// A malformed entitlement token throws FormatException.
    /// </summary>
    public static AuthorizationData? ParseAuthorizationData(AuthorizationResponseContract? contract)
    {
        if (contract == null)
        {
            return null;
        }

        // One malformed entitlement token makes the whole call throw FormatException, so no
        // partial result is returned. A bad claims token throws InvalidClaimsTokenException
        // instead.
        return new AuthorizationData
        {
            Tokens = contract.EntitlementTokens.Select(ParseEntitlementToken).ToList(),
            RingfenceRules = contract.RingfenceRules,
            ProxyAutoConfigUrl = contract.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = contract.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = contract.TrustedNetworkCheckDnsSuffix,
            ClientSettings = contract.ClientSettings,
            ProfileSettings = contract.ProfileSettings,
            HelpUrl = contract.HelpUrl,
            ClaimsToken = ParseClaimsToken(contract.ClaimsToken),
            MessageOfTheDay = contract.MessageOfTheDay,
            ClientUpdateUrl = contract.ClientUpdateUrl,
            ForceClientUpdate = contract.ForceClientUpdate
        };
    }

    public static EntitlementToken ParseEntitlementToken(string token)
    {
        var payload = ReadPayload<EntitlementTokenPayload>(token);
        // The site's name fills in only when the entitlements carry no name of their own; ??=
        // keeps any name that is already set.
        payload.Entitlements.SiteName ??= payload.Site.Name;
        // This expiration time is converted to local time, whereas ParseClaimsToken gives UTC.
        return new EntitlementToken
        {
            Token = token,
            SiteInfo = payload.Site,
            TokenInfo = new EntitlementTokenInfo(payload.Jti,
                payload.Exp == null ? null : DateTimeOffset.FromUnixTimeSeconds(payload.Exp.Value).LocalDateTime,
                payload.AllocatedIpv4, payload.AllocatedIpv6),
            SiteEntitlements = payload.Entitlements
        };
    }

    /// <summary>
    /// An unsigned JWT ("alg": "none") of the device's claims.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        // The header is {"alg":"none","typ":"JWT"}, encoded as Base64Url without padding.
        var header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string> { ["alg"] = "none", ["typ"] = "JWT" }));
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(deviceClaimsToken.Claims));
        // The trailing dot leaves the signature part empty. The string still splits into the three
        // parts that ReadPayload requires.
        return $"{header}.{payload}.";
    }

    /// <summary>
    /// Checks the RS256 signature with the public key (PEM) and reads the payload. A signature that
    /// does not verify throws CryptographicException; a malformed token FormatException.
    /// </summary>
    public static T ParseJwt<T>(string jwt, string publicKeyPem)
    {
        // The part count is checked first, so a token that is not a JWT fails with FormatException
        // before any key or signature work.
        var parts = jwt.Split('.');
        if (parts.Length != 3)
        {
            throw new FormatException("A JWT has three parts.");
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // The signed input is the header and payload text joined by a dot, as ASCII. The third
        // part is decoded from Base64Url into raw signature bytes. SHA-256 with PKCS#1 v1.5
        // padding is what RS256 specifies.
        if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The JWT's signature does not verify.");
        }

        // The payload is read only after the signature has verified. ReadPayload splits the token
        // again.
        return ReadPayload<T>(jwt);
    }

    private static T ReadPayload<T>(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3)
        {
            throw new FormatException("A JWT has three parts.");
        }

        try
        {
            // Only the middle part is decoded; the header and signature are ignored here. A
            // payload that is the JSON literal null deserializes to null and is reported as
            // FormatException.
            return JsonSerializer.Deserialize<T>(Base64Url.DecodeFromChars(parts[1]), Serializer.SnakeCaseJson)
                   ?? throw new FormatException("The JWT has no payload.");
        }
        catch (JsonException e)
        {
            // A JsonException becomes a FormatException, so callers only need to catch one
            // exception type for a bad token.
            throw new FormatException($"The JWT's payload is not valid: {e.Message}");
        }
    }

    /// <summary>
    /// Property names go through the snake_case policy, so Dn reads the "dn" claim and Exp reads
    /// "exp".
    /// </summary>
    private class ClaimsTokenPayload
    {
        public string? Jti { get; set; }
        public long? Exp { get; set; }
        public string? Username { get; set; }
        public string? Dn { get; set; }
    }

    private class EntitlementTokenPayload
    {
        public string? Jti { get; set; }
        public long? Exp { get; set; }
        public SiteInfo Site { get; set; } = new();

        /// <summary>
        /// The explicit names fix these JSON keys whatever the naming policy would make of them.
        /// </summary>
        [JsonPropertyName("allocated_ipv4")]
        public string? AllocatedIpv4 { get; set; }

        [JsonPropertyName("allocated_ipv6")]
        public string? AllocatedIpv6 { get; set; }

        /// <summary>
        /// If the payload has no entitlements field, this default stays. SiteName is then filled
        /// from Site by ParseEntitlementToken.
        /// </summary>
        public SiteEntitlements Entitlements { get; set; } = new();
    }
}
