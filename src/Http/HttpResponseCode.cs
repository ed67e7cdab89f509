namespace Shared.Http;

public static class HttpResponseCode
{
    /// <summary>
    /// The request was refused for what it carried: 400, 401 or 403.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode) => statusCode is 400 or 401 or 403;
}
