using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// A secret held as bytes and wiped on Dispose.
/// </summary>
public sealed class SecureBytes : IDisposable
{
    private readonly byte[] _bytes;

    public static SecureBytes Empty => new();

    public SecureBytes() : this(Array.Empty<byte>())
    {
    }

    public SecureBytes(byte[] bytes)
    {
        _bytes = (byte[])bytes.Clone();
    }

    public static SecureBytes FromString(string? text) => new(Encoding.UTF8.GetBytes(text ?? ""));

    public int Length => _bytes.Length;

    public SecureBytes Clone() => new(_bytes);

    public override string ToString() => Encoding.UTF8.GetString(_bytes);

    public void Dispose() => Array.Clear(_bytes);
}
