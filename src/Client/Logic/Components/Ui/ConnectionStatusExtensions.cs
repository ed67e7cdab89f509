/*
 * Groups connection states into three checks used for UI decisions. IsLoggedIn is the widest: it
 * covers every connected state plus Connecting, so a client that is still connecting counts as
 * logged in but not as connected.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public static class ConnectionStatusExtensions
    {
        public static bool IsConnected(this ConnectionStatus connectionStatus)
        {
            // The two auth states count as connected, because the session exists while
            // authentication is finished.
            return connectionStatus is ConnectionStatus.Connected
                                    or ConnectionStatus.AuthRedirect
                                    or ConnectionStatus.AuthConfirm;
        }

        public static bool IsLoggedIn(this ConnectionStatus connectionStatus)
        {
            return connectionStatus.IsConnected() ||
                   connectionStatus is ConnectionStatus.Connecting;
        }

        public static bool IsDisconnected(this ConnectionStatus connectionStatus)
        {
            return connectionStatus is ConnectionStatus.Disconnected or ConnectionStatus.Disconnecting;
        }
    }
}
