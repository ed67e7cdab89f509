using Shared.Base.Threading;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Runs the session of the selected profile, or of the member of its group that answers: starts
/// one when a profile is selected or the selection is refreshed, ends those outside the selection,
/// and forwards the UI's commands to the current one. The user is idle for as long
/// as no command came.
/// </summary>
public class SessionCollectionLogic : IAsyncDisposable
{
    private readonly SessionCollection _sessionCollection;
    private readonly Func<Profile, Task<ISessionLogic>> _createSessionAsync;
    private DateTimeOffset _lastUserActivity = DateTimeOffset.UtcNow;
    private bool _failoverPending;
    private CancellationTokenSource _selectionCancellation = new();

    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event Action? OnFinishProfileSwitch;
    public event Action<string>? OnProfileSelected;
    public event SendToastNotificationDelegate? OnSendToastNotification;
    public event SendUiNavigationDelegate? OnSendUiNavigation;
    public event SendOsNotificationDelegate? OnSendOsNotification;

    public SessionCollectionLogic(SessionCollection sessionCollection, Func<Profile, Task<ISessionLogic>> createSessionAsync)
    {
        _sessionCollection = sessionCollection;
        _createSessionAsync = createSessionAsync;
    }

    private ISessionLogic? CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

    public bool IsManuallyTriggeredFallback { get; set; }

    public bool ProfileSelectionOngoing { get; private set; }

    public bool FailoverJustCompleted { get; private set; }

    /// <summary>
    /// False when no profile is selected, which sends the business loop back to setup.
    /// </summary>
    public async Task<bool> ProcessAsync(Time currentTime)
    {
        var selectedProfile = _sessionCollection.SelectedProfile;
        foreach (var session in _sessionCollection.Sessions.Where(session => !_sessionCollection.IsInSelection(session)).ToList())
        {
            if (session == CurrentSessionLogic)
            {
                _sessionCollection.CurrentSessionLogic = null;
            }

            await EndSessionAsync(session).ConfigureAwait(false);
        }

        if (selectedProfile == null)
        {
            return false;
        }

        if (IsManuallyTriggeredFallback)
        {
            IsManuallyTriggeredFallback = false;
            if (IsFallbackSession())
            {
                Log.Info("Reconnecting to the preferred profile of the group as asked.");
                _sessionCollection.ResetAllUnavailableAtForCurrentProfileGroup();
                _sessionCollection.SelectionRefreshed = true;
            }
        }

        if (CurrentSessionLogic == null || _sessionCollection.SelectionRefreshed)
        {
            _sessionCollection.SelectionRefreshed = false;
            await SelectSessionAsync(selectedProfile).ConfigureAwait(false);
        }

        var wasLoggedIn = CurrentSessionLogic!.ConnectionStatus.IsLoggedIn();
        await CurrentSessionLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        if (!wasLoggedIn && CurrentSessionLogic.ConnectionStatus.IsLoggedIn())
        {
            // A new sign-in starts the idle time afresh.
            UserActive();
        }

        await CurrentSessionLogic.EvaluateIdleTimeoutAsync((int)(DateTimeOffset.UtcNow - _lastUserActivity).TotalSeconds, currentTime)
            .ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// A profile of a group takes the first member whose controller answers: the selected one
    /// first, then the others, those marked unavailable last and the longest marked first. With
    /// none answering, or DNS itself silent, the session stays as it is.
    /// </summary>
    private async Task SelectSessionAsync(Profile selectedProfile)
    {
        ProfileSelectionOngoing = true;
        if (_selectionCancellation.IsCancellationRequested)
        {
            _selectionCancellation = new CancellationTokenSource();
        }

        var members = _sessionCollection.Profiles.OfType<Profile>().Where(profile =>
            selectedProfile.Grouping != null && profile.Grouping == selectedProfile.Grouping && profile.ExtractedId != selectedProfile.ExtractedId)
            .Prepend(selectedProfile).ToList();
        var sessions = new List<ISessionLogic>();
        foreach (var member in members)
        {
            sessions.Add(await GetOrCreateSessionAsync(member).ConfigureAwait(false));
        }

        var chosen = sessions.Count == 1 ? sessions[0] : await FirstAnsweringAsync(sessions).ConfigureAwait(false);
        ProfileSelectionOngoing = false;
        chosen ??= CurrentSessionLogic ?? sessions[0];
        var previous = CurrentSessionLogic;
        if (chosen == previous)
        {
            return;
        }

        Log.Info($"Starting the session of {chosen.Profile.ToLogString()}.");
        _sessionCollection.CurrentSessionLogic = chosen;
        if (previous != null)
        {
            // The session left ends; one fresh in its place keeps its profile's mark for the group.
            await EndSessionAsync(previous).ConfigureAwait(false);
            (await GetOrCreateSessionAsync(previous.Profile).ConfigureAwait(false)).UnavailableAt = previous.UnavailableAt;
        }

        _lastUserActivity = DateTimeOffset.UtcNow;
        OnProfileSelected?.Invoke(selectedProfile.ExtractedId);
        OnFinishProfileSwitch?.Invoke();
        if (_failoverPending)
        {
            _failoverPending = false;
            FailoverJustCompleted = true;
        }

        OnSendCurrentState?.Invoke();
    }

    /// <summary>
    /// Null when none answers, DNS itself is silent, or the choice is aborted.
    /// </summary>
    private async Task<ISessionLogic?> FirstAnsweringAsync(List<ISessionLogic> sessions)
    {
        foreach (var session in sessions.OrderBy(session => session.UnavailableAt).ToList())
        {
            var reachable = await session.IsControllerReachable(_selectionCancellation.Token).ConfigureAwait(false);
            if (reachable == true)
            {
                // It answers, so it is no longer unavailable.
                session.UnavailableAt = default;
                return session;
            }

            if (reachable == null || !ProfileSelectionOngoing)
            {
                return null;
            }
        }

        return null;
    }

    private async Task<ISessionLogic> GetOrCreateSessionAsync(Profile profile)
    {
        var session = _sessionCollection.Sessions.FirstOrDefault(session => session.Profile.ExtractedId == profile.ExtractedId);
        if (session == null)
        {
            session = await _createSessionAsync(profile).ConfigureAwait(false);
            _sessionCollection.AddSession(session);
        }

        return session;
    }

    private async Task EndSessionAsync(ISessionLogic session)
    {
        Log.Info($"Ending the session of {session.Profile.ToLogString()}.");
        _sessionCollection.RemoveSession(session);
        await session.DisposeAsync().ConfigureAwait(false);
        OnSendCurrentState?.Invoke();
    }

    /// <summary>
    /// The setup changed on the business loop: a current session outside the selected profile's
    /// group ends now, while the loop stays in setup.
    /// </summary>
    public void HandleSetupUpdated()
    {
        var session = CurrentSessionLogic;
        if (session == null || _sessionCollection.IsInSelection(session))
        {
            return;
        }

        _sessionCollection.CurrentSessionLogic = null;
        BackgroundTask.Run(() => EndSessionAsync(session), $"Ending the session of {session.Profile.ToLogString()}");
    }

    /// <summary>
    /// True while the current session belongs to another profile of the group than the selected one.
    /// </summary>
    public bool IsFallbackSession()
    {
        var current = CurrentSessionLogic?.Profile;
        return current != null && current.ExtractedId != _sessionCollection.SelectedProfile?.ExtractedId;
    }

    public DateTimeOffset? GetFirstUnavailableAtInGroup()
    {
        var unavailable = _sessionCollection.GetSessionsForCurrentProfile()
            .Select(session => session.UnavailableAt)
            .Where(at => at != default)
            .ToList();
        return unavailable.Count == 0 ? null : unavailable.Min();
    }

    public void Logout(bool clearCredentials, ErrorMessage? errorMessage)
    {
        UserActive();
        CurrentSessionLogic?.Logout(clearCredentials, errorMessage);
    }

    public Task SuspendAsync()
    {
        UserActive();
        return CurrentSessionLogic?.SuspendAsync() ?? Task.CompletedTask;
    }

    public void Resume()
    {
        UserActive();
        CurrentSessionLogic?.Resume();
    }

    public void PortalBannerShown()
    {
        UserActive();
        CurrentSessionLogic?.PortalBannerShown();
    }

    public void AbortProfileSelection()
    {
        ProfileSelectionOngoing = false;
        _selectionCancellation.Cancel();
    }

    public void MarkFailoverPending()
    {
        _failoverPending = true;
    }

    public void ClearFailoverJustCompleted()
    {
        FailoverJustCompleted = false;
    }

    public Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration) =>
        CurrentSessionLogic?.HandleProfileConfigurationChangedAsync(applyProfileConfiguration) ?? Task.CompletedTask;

    public Task RemoveProfileConfigurationUserActionAsync() =>
        CurrentSessionLogic?.AbortPendingUserActionsAsync(typeof(Ui.ProviderActions.ProfileConfigurationUpdateAction)) ?? Task.CompletedTask;

    private void UserActive()
    {
        _lastUserActivity = DateTimeOffset.UtcNow;
    }

    public async ValueTask DisposeAsync()
    {
        _sessionCollection.CurrentSessionLogic = null;
        foreach (var session in _sessionCollection.Sessions.ToList())
        {
            await EndSessionAsync(session).ConfigureAwait(false);
        }
    }
}
