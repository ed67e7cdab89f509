/*
 * Accepts connections on a socket supplied by the subclass and hands each one, wrapped in
 * SocketCommunication, to OnConnectionOpen subscribers. Start first creates the socket and starts
 * listening, then runs an accept loop on a background task that nobody awaits. The _running flag
 * is shared by that loop and Dispose: clearing it ends the loop and silences errors from the
 * closed socket. On an unexpected SocketException the loop logs a warning and replaces the
 * listener socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Ssl.Server;

public abstract class SocketListener : ICommunicationServer
{
    private readonly string _name;
    /// <summary>
    /// When true, the loop stops after the first accepted connection, so only one client is served.
    /// </summary>
    private readonly bool _quitOnConnectionLost;
    private Socket _listenerSocket;
    private bool _running;

    protected abstract Socket CreateListenerSocket();

    protected SocketListener(string name, bool quitOnConnectionLost = true)
    {
        _name = name;
        _quitOnConnectionLost = quitOnConnectionLost;
    }

    public event ConnectionOpenDelegate OnConnectionOpen;

    public virtual void Dispose()
    {
        Log.Debug(_name.CreateCallerLog("Disposing"));
        _running = false;
            
        _listenerSocket?.Dispose();
    }

    public void Start()
    {
        StartNewListener();
        StartAcceptTask();
    }

    private void StartAcceptTask()
    {
        _running = true;
        _ = Task.Run(async () =>
        {
            while (_running)
            {
                try
                {
                    if (_listenerSocket != null)
                    {
                        var newSocket = await _listenerSocket.AcceptAsync();
                        NotifyOnConnectionOpen(new SocketCommunication(newSocket, _name));

                        if (_quitOnConnectionLost)
                        {
                            _running = false;
                            break;
                        }
                    }
                }
                catch (SocketException e)
                {
                    // A SocketException after Dispose cleared _running comes from closing the
                    // socket; continue re-checks the flag and leaves the loop.
                    if (!_running)
                    {
                        continue;
                    }
                    Log.Warn(_name.CreateCallerLog("Listener stopped working unexpectedly: '" + e.Message + "'."));
                    StartNewListener();
                }
            }
        });
    }

    private void StartNewListener()
    {
        try
        {
            Log.Debug(_name.CreateCallerLog("Prepare listening."));
            _listenerSocket = CreateListenerSocket();
            // The backlog is requested as int.MaxValue, and the operating system caps it at its
            // own maximum.
            _listenerSocket.Listen(int.MaxValue);
            Log.Info(_name.CreateCallerLog($"Started listening on '{_listenerSocket.LocalEndPoint}'."));
        }
        catch (SocketException e)
        {
            Log.Fatal(_name.CreateCallerLog("Couldn't start listening due to '" + e.Message + "'."));
            // Socket errors surface as an IOException without the inner exception; other errors
            // are rethrown unchanged.
            throw new IOException("Couldn't start listening socket.");
        }
        catch (Exception e)
        {
            Log.Fatal(_name.CreateCallerLog("Error during listener start: '" + e.Message + "'."));
            throw;
        }
    }

    private void NotifyOnConnectionOpen(ICommunication socket)
    {
        OnConnectionOpen?.Invoke(socket);
    }
}
