namespace Shared.Communication.Rpc;

public class RpcError
{
    public int Code { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// The error a JSON-RPC peer answered.
/// </summary>
public class RpcException(RpcError error) : Exception(error.Message)
{
    public RpcError Error { get; } = error;
}
