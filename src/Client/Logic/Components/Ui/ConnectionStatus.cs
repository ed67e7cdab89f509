/*
 * Names the states of the client's connection, including two sign-in steps.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        Connected,
        AuthRedirect,
        AuthConfirm,
        Disconnected,
        Disconnecting
    }
}
