using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Runs the sessions of the selected profile and forwards the UI's commands to the current one.
/// </summary>
public class SessionCollectionLogic : IAsyncDisposable
{
    private readonly SessionCollection _sessionCollection;
    private string? _selectedProfileId;
    private bool _failoverPending;

    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event Action? OnFinishProfileSwitch;
    public event Action<string>? OnProfileSelected;
    public event SendToastNotificationDelegate? OnSendToastNotification;
    public event SendUiNavigationDelegate? OnSendUiNavigation;
    public event SendOsNotificationDelegate? OnSendOsNotification;

    public SessionCollectionLogic(SessionCollection sessionCollection)
    {
        _sessionCollection = sessionCollection;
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
        if (selectedProfile == null)
        {
            _selectedProfileId = null;
            return false;
        }

        if (selectedProfile.ExtractedId != _selectedProfileId)
        {
            _selectedProfileId = selectedProfile.ExtractedId;
            Log.Info($"Profile '{selectedProfile.Name}' selected.");
            OnProfileSelected?.Invoke(_selectedProfileId);
            OnFinishProfileSwitch?.Invoke();
            if (_failoverPending)
            {
                _failoverPending = false;
                FailoverJustCompleted = true;
            }

            OnSendCurrentState?.Invoke();
        }

        if (CurrentSessionLogic != null)
        {
            await CurrentSessionLogic.ProcessAsync(currentTime).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// True while the current session belongs to another profile of the group than the selected one.
    /// </summary>
    public bool IsFallbackSession()
    {
        var current = CurrentSessionLogic?.Profile;
        return current != null && current.ExtractedId != _sessionCollection.SelectedProfile?.ExtractedId;
    }

    public DateTimeOffset? GetFirstUnavailableAtAtInGroup()
    {
        var unavailable = _sessionCollection.GetSessionsForCurrentProfile()
            .Select(session => session.UnavailableAt)
            .Where(at => at != default)
            .ToList();
        return unavailable.Count == 0 ? null : unavailable.Min();
    }

    public void Logout(bool clearCredentials, ErrorMessage? errorMessage)
    {
        CurrentSessionLogic?.Logout(clearCredentials, errorMessage);
    }

    public Task SuspendAsync() => CurrentSessionLogic?.SuspendAsync() ?? Task.CompletedTask;

    public void Resume() => CurrentSessionLogic?.Resume();

    public void PortalBannerShown() => CurrentSessionLogic?.PortalBannerShown();

    public void AbortProfileSelection()
    {
        ProfileSelectionOngoing = false;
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
        CurrentSessionLogic?.AbortPendingUserActionsAsync(typeof(ProfileConfigurationUpdateConsumable)) ?? Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        if (CurrentSessionLogic != null)
        {
            await CurrentSessionLogic.DisposeAsync().ConfigureAwait(false);
        }
    }
}
