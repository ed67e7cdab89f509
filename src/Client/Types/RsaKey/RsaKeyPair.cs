namespace Shared.Client.Types.RsaKey;

/// <summary>
/// Both halves as PEM text.
/// </summary>
public record RsaKeyPair(string PublicKey, string PrivateKey);
