/*
 * Makes and checks compact JWTs: Sign appends an RS256 signature over the Base64url header and
 * payload, and Verify returns the payload only when that signature holds and its exp, as set
 * through ExpiresIn, is still ahead. Totp derives six-digit RFC 6238 codes from a Base32 secret
 * with HMAC-SHA1.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ControllerStandIn;

/// <summary>
/// RS256 JWTs signed with the CA's key, and the TOTP codes of RFC 6238.
/// </summary>
public static class Tokens
{
    public static string Sign(JsonObject payload, RSA key)
    {
        var header = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("""{"alg":"RS256","typ":"JWT"}"""));
        var body = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return $"{header}.{body}.{Base64Url.EncodeToString(signature)}";
    }

    /// <summary>
    /// The payload of a token this key signed and that has not expired; else null.
    /// </summary>
    public static JsonObject? Verify(string? token, RSA key)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        try
        {
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }

            var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject;
            var expires = payload?["exp"]?.GetValue<long>() ?? 0;
            return expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? payload : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public static long ExpiresIn(int seconds) => DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds();

    /// <summary>
    /// The 6-digit code of a Base32 secret for a 30-second step.
    /// </summary>
    public static string Totp(string base32Secret, DateTimeOffset time)
    {
        var counter = BitConverter.GetBytes(time.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(counter);
        }

        var hash = HMACSHA1.HashData(FromBase32(base32Secret), counter);
        var offset = hash[^1] & 0x0f;
        var code = ((hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1_000_000;
        return code.ToString("D6");
    }

    /// <summary>
    /// The code of this step or of the one before.
    /// </summary>
    public static bool IsValidTotp(string base32Secret, string? code) =>
        code != null && (Totp(base32Secret, DateTimeOffset.UtcNow) == code || Totp(base32Secret, DateTimeOffset.UtcNow.AddSeconds(-30)) == code);

    private static byte[] FromBase32(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bits = 0;
        var value = 0;
        var bytes = new List<byte>();
        foreach (var c in text.TrimEnd('=').ToUpperInvariant())
        {
            value = value << 5 | alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(value >> (bits - 8)));
                bits -= 8;
            }
        }

        return bytes.ToArray();
    }
}
