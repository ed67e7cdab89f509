using Shared.Base.Types;
using Shared.Client.Base.Primitives;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A state of one session, with the connection status it shows.
/// </summary>
public abstract class SessionLogicState : InternalState<SessionLogic>
{
    protected SessionLogicState(SessionLogic logic, ConnectionStatus connectionStatus) : base(logic)
    {
        ConnectionStatus = connectionStatus;
    }

    public ConnectionStatus ConnectionStatus { get; set; }

    public override string ToString() => GetType().Name;
}

/// <summary>
/// Before sign-in starts; it only moves on to logging in.
/// </summary>
public class SessionIdleState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Idle)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;

    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;
}

/// <summary>
/// Signing in; counts as disconnected until it is done.
/// </summary>
public class LoggingInState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Disconnected)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggedInState or DisconnectingState;

    public override Task ProcessAsync(Time currentTime) => Logic.ProcessLoggingInAsync(currentTime);
}

/// <summary>
/// Signed in: Connecting until the sites are carried out or the connecting time is over, then
/// Connected.
/// </summary>
public class LoggedInState(SessionLogic logic, int connectingStatusTimeoutSeconds)
    : SessionLogicState(logic, ConnectionStatus.Connecting)
{
    private Time? _connectingSince;

    protected override bool IsValidTransition(IInternalState newState) => newState is DisconnectingState;

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSubLogicAsync(currentTime).ConfigureAwait(false);

        if (ConnectionStatus != ConnectionStatus.Connecting)
        {
            _connectingSince = null;
            return;
        }

        _connectingSince ??= currentTime;
        if (Logic.Status == Vpn.LogicStatus.Idle || currentTime - _connectingSince.Value >= (double)connectingStatusTimeoutSeconds)
        {
            ConnectionStatus = ConnectionStatus.Connected;
            Logic.CompleteSigninTelemetryForConnectionStatus(ConnectionStatus);
            Logic.HandleConnectionStatusChanged();
        }
    }
}

/// <summary>
/// Signing out, after which sign-in starts again.
/// </summary>
public class DisconnectingState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Disconnecting)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;

    public override Task ProcessAsync(Time currentTime) => Logic.ProcessDisconnectingAsync();
}
