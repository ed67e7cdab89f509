/*
 * Pairs an optional username with a password held as SecureBytes. The pair counts as empty when
 * the username is null or empty, or when the password has zero length.
 */
using Shared.Cryptography;

namespace Shared.Client.Tokens;

public class Credentials
{
    public Credentials(string? username, SecureBytes securePassword)
    {
        Username = username;
        SecurePassword = securePassword;
    }

    public string? Username { get; }

    public SecureBytes SecurePassword { get; }

    public string? Password => SecurePassword.ToString();

    public bool IsNullOrEmpty() => string.IsNullOrEmpty(Username) || SecurePassword.Length == 0;
}
