namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// Requests to one server. A location is "METHOD:/path"; an upload's is the path alone.
/// </summary>
public interface IRestFetcher : IDisposable
{
    Task ConnectAsync();
    void ResetConnection();
    Task<TOut> FetchAsync<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout);
    Task UploadAsync(string location, string filePath, AuthorizationHeader header);
}

public class AuthorizationHeader
{
    public string Authorization { get; set; } = "";
}
