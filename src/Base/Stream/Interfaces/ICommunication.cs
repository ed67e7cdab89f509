/*
 * A byte channel that connects, sends and reads, blocking or async, and a server that once started
 * hands opened channels to its OnConnectionOpen handlers.
 */
namespace Shared.Base.Stream.Interfaces;

public interface ICommunication : IDisposable
{
    Task ConnectAsync(string ipAddress = null);
    void Send(byte[] data);
    Task SendAsync(byte[] data);
    byte[] Read(int extraTimeout = 0);
    Task<byte[]> ReadAsync();
}

public delegate void ConnectionOpenDelegate(ICommunication communication);

public interface ICommunicationServer : IDisposable
{
    event ConnectionOpenDelegate OnConnectionOpen;
    void Start();
}
