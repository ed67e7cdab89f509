using Shared.Cryptography;

namespace Shared.Client.Tokens;

/// <summary>
/// An authentication certificate stored under a name, with the PIN that unlocks it once given.
/// </summary>
public class SecureCertificate
{
    public SecureCertificate(string name, string base64EncodedPkcs12)
    {
        Name = name;
        Base64EncodedPkcs12 = base64EncodedPkcs12;
    }

    public string Name { get; }

    public string Base64EncodedPkcs12 { get; }

    public SecureBytes? Pin { get; set; }

    public void RemoveCertificatePin()
    {
        Pin?.Dispose();
        Pin = null;
    }
}
