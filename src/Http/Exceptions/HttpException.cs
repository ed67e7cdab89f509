namespace Shared.Http.Exceptions;

/// <summary>
/// A controller's answer with an error status; the body is kept for the callers that read it.
/// Not an IOException: the connection itself worked.
/// </summary>
public class HttpException : Exception
{
    public HttpException(int statusCode, string body, string message) : base(message)
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }

    public string Body { get; }

    /// <summary>
    /// The exception of the status's own kind.
    /// </summary>
    public static HttpException FromStatus(int statusCode, string reason, string body)
    {
        var message = $"{statusCode} {reason}";
        return statusCode switch
        {
            303 => new HttpSeeOtherException(statusCode, body, message),
            401 => new HttpUnauthorizedException(statusCode, body, message),
            HttpLicenseException.Status => new HttpLicenseException(statusCode, body, message),
            404 => new HttpNotFoundException(statusCode, body, message),
            405 => new HttpNotAllowedException(statusCode, body, message),
            406 => new HttpNotAcceptableException(statusCode, body, message),
            412 => new HttpPreconditionFailedException(statusCode, body, message),
            500 => new HttpInternalServerException(statusCode, body, message),
            _ => new HttpException(statusCode, body, message)
        };
    }
}

public class HttpSeeOtherException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

public class HttpUnauthorizedException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

public class HttpNotFoundException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

public class HttpNotAllowedException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

public class HttpNotAcceptableException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

public class HttpPreconditionFailedException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

public class HttpInternalServerException(int statusCode, string body, string message) : HttpException(statusCode, body, message);

/// <summary>
/// The controller's user licence limit is reached: 402 Payment Required.
/// </summary>
public class HttpLicenseException(int statusCode, string body, string message) : HttpException(statusCode, body, message)
{
    public const int Status = 402;
}
