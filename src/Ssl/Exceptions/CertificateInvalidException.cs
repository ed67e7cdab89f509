/*
 * Raised for an invalid certificate; InvalidCa selects the message and tells whether the CA
 * failed.
 */
using System.IO;

namespace Shared.Ssl.Exceptions;

public class CertificateInvalidException : IOException
{
    public bool InvalidCa { get; }

    public CertificateInvalidException(bool invalidCa) : base(invalidCa ? "The CA certificate is not valid." : "The certificate is not valid.")
    {
        InvalidCa = invalidCa;
    }
}
