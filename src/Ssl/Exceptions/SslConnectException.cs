/*
 * Raised by SslSocket when it is unconnected or I/O fails.
 */
using System.IO;

namespace Shared.Ssl.Exceptions;

public class SslConnectException : IOException
{
    public SslConnectException(string message) : base(message)
    {
    }
}
