using System.Security.Cryptography;

namespace Shared.Client.Types.Exceptions;

/// <summary>
/// The native library could not make a key or a PKCS#12.
/// </summary>
public class RsaKeyGenerationException(string message) : CryptographicException(message);
