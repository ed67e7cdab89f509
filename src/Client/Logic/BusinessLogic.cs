/*
 * Drives the client through an idle, setup and profile cycle with a polled state machine.
 * StartAsync loops until shutdown, and on each tick it first applies any queued state and then
 * lets the current state run: setup calls ProcessSetupAsync and profile calls ProcessProfileAsync.
 * Status provider and setup events only queue a state in a single slot, so the change takes effect
 * on the next tick and a later request overwrites an earlier one. Every switch goes through
 * DoTransitionAsync on the current state, which can refuse it; on acceptance it discards the old
 * state and prepares the new one before the field is replaced.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Base.Primitives;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic;

public class BusinessLogic : IStateLogic, IAsyncDisposable
{
    private readonly SetupLogic _setupLogic;
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private bool _keepRunning = true;
    private BusinessLogicState _internalState;
    private readonly int _processLoopWait;
    private readonly bool _waitForReady;
    /// <summary>
    /// Single pending state slot, set by QueueState and cleared once applied or by the clean-up
    /// event.
    /// </summary>
    private BusinessLogicState _queuedState;

    public static BusinessLogic Create(SetupLogic setupLogic, StatusProvider statusProvider,
        SessionCollectionLogic sessionCollectionLogic, int processLoopWait, bool waitForReady = true)
    {
        return new BusinessLogic(setupLogic, statusProvider, sessionCollectionLogic, processLoopWait, waitForReady);
    }

    public async Task WaitForReady()
    {
        if (_waitForReady)
            return;

        // Applied immediately rather than queued; the transition is refused if setup is already
        // the current state.
        await UpdateInternalStateAsync(new SetupState(this));
    }

    private BusinessLogic(SetupLogic setupLogic, StatusProvider statusProvider,
        SessionCollectionLogic sessionCollectionLogic, int processLoopWait, bool waitForReady = true)
    {
        _internalState = new BusinessIdleState(this);
        _processLoopWait = processLoopWait;
        _waitForReady = waitForReady;
        _setupLogic = setupLogic;
        _setupLogic.OnSetupWillBeUpdated += HandleOnSetupWillBeUpdated;

        _sessionCollectionLogic = sessionCollectionLogic;

        _statusProvider = statusProvider;
        _statusProvider.OnReady += HandleOnReady;
        _statusProvider.OnCleanUpState += HandleOnCleanUpState;
        _statusProvider.OnShutdown += HandleOnShutdown;
    }

    public async ValueTask DisposeAsync()
    {
        Log.Debug("Begin dispose");
        // Sessions are disposed first, then the loop is told to stop and every handler subscribed
        // in the constructor is removed.
        await _sessionCollectionLogic.DisposeAsync().ConfigureAwait(false);

        Shutdown();
        _setupLogic.OnSetupWillBeUpdated -= HandleOnSetupWillBeUpdated;
        _statusProvider.OnReady -= HandleOnReady;
        _statusProvider.OnCleanUpState -= HandleOnCleanUpState;
        _statusProvider.OnShutdown -= HandleOnShutdown;
        Log.Debug("Dispose completed");

        GC.SuppressFinalize(this);
    }

    public void Shutdown()
    {
        _keepRunning = false;
    }

    public async Task StartAsync()
    {
        while (_keepRunning)
        {
            var currentTime = Time.GetTimeInSecondsSinceStart();
            await ProcessAsync(currentTime);
            // Pauses _processLoopWait milliseconds between ticks, so a stop request is only seen
            // when the loop condition is checked next.
            System.Threading.Thread.Sleep(_processLoopWait);
        }
    }

    private async Task ProcessAsync(Time currentTime)
    {
        // The queued state goes first, so a state requested by an event since the last tick is the
        // one that runs now.
        await UpdateToQueuedStateAsync();
        await _internalState.ProcessAsync(currentTime);
    }

    public async Task ProcessSetupAsync(Time currentTime)
    {
        var created = await _setupLogic.ProcessAsync(currentTime).ConfigureAwait(false);

        // Stays in setup until setup reports creation, and a shutdown requested during setup also
        // keeps it from moving to profile.
        if (!created || !_keepRunning)
            return;

        await UpdateInternalStateAsync(new ProfileState(this));
    }

    public async Task ProcessProfileAsync(Time currentTime)
    {
        var sessionUpdated = await _sessionCollectionLogic.ProcessAsync(currentTime);

        if (!sessionUpdated)
        {
            // Queued rather than applied here, so the switch back to setup happens at the start of
            // the next tick.
            QueueState(new SetupState(this));
        }
    }

    public Task PrepareStateAsync(IInternalState internalState)
    {
        Log.Debug($"Prepare state '{internalState.PrintClassName()}'");
        // && binds tighter than ||, so the current state is sent for every profile state, and for
        // setup only when setup has not been created and no migration is pending.
        if (internalState is SetupState &&
            !_statusProvider.AppSettings.Setup.Created &&
            !_setupLogic.WillMigrate ||
            internalState is ProfileState)
        {
            _statusProvider.SendCurrentState();
        }

        return Task.CompletedTask;
    }

    public Task DiscardStateAsync(IInternalState internalState)
    {
        Log.Debug($"Discard state '{internalState.PrintClassName()}'");

        return Task.CompletedTask;
    }

    private void QueueState(BusinessLogicState queuedState)
    {
        Log.Debug($"Queuing state '{queuedState.PrintClassName()}'");
        _queuedState = queuedState;
    }

    private async Task UpdateToQueuedStateAsync()
    {
        if (_queuedState == null)
            return;

        Log.Debug($"Queued state ['{_queuedState}']");
        await UpdateInternalStateAsync(_queuedState);
        _queuedState = null;
    }

    private async Task UpdateInternalStateAsync(BusinessLogicState newState)
    {
        var doTransition = await _internalState.DoTransitionAsync(newState);
        if (!doTransition)
            return;

        Log.Debug($"NewLogicState ['{newState}', prev '{_internalState}']");
        _internalState = newState;
    }

    private void HandleOnReady()
    {
        // Readiness only starts the cycle from idle; a ready event while in setup or profile
        // queues nothing.
        if (_internalState is BusinessIdleState)
            QueueState(new SetupState(this));
    }

    private void HandleOnCleanUpState()
    {
        // Drops any pending transition without touching the current state.
        _queuedState = null;
    }

    private void HandleOnShutdown()
    {
        Log.Debug("Shutdown requested");
        _keepRunning = false;
    }

    private void HandleOnSetupWillBeUpdated()
    {
        // No setup is queued from idle, where the ready event starts the cycle, or from setup
        // itself, whose transition rules would refuse it.
        if (_internalState is BusinessIdleState)
            return;
        if (_internalState is SetupState)
            return;

        QueueState(new SetupState(this));
    }
}

public abstract class BusinessLogicState : InternalState<BusinessLogic>
{
    protected BusinessLogicState(BusinessLogic logic) : base(logic)
    {
    }
}

/// <summary>
/// Starting state: it does nothing on each tick and accepts a transition to any state.
/// </summary>
internal class BusinessIdleState : BusinessLogicState
{
    public BusinessIdleState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return true;
    }

    public override Task ProcessAsync(Time currentTime)
    {
        return Task.CompletedTask;
    }

    public override string ToString() => "idle";
}

/// <summary>
/// Runs setup on each tick and accepts only a move on to the profile state.
/// </summary>
internal class SetupState : BusinessLogicState
{
    public SetupState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is ProfileState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSetupAsync(currentTime);
    }

    public override string ToString() => "setup";
}

/// <summary>
/// Runs the session collection on each tick and accepts only a return to setup.
/// </summary>
internal class ProfileState : BusinessLogicState
{
    public ProfileState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        return newState is SetupState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessProfileAsync(currentTime);
    }

    public override string ToString() => "profile";
}
