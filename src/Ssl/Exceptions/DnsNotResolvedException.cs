/*
 * Raised when a host name cannot be resolved; SslSocket.ConnectAsync throws it.
 */
using System.IO;

namespace Shared.Ssl.Exceptions;

public class DnsNotResolvedException : IOException
{
    public DnsNotResolvedException(string message) : base(message)
    {
    }
}
