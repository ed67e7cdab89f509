using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The stored profiles, the selected one and the sessions running for it.
/// </summary>
public class SessionCollection
{
    protected readonly List<ISessionLogic> SessionLogics = [];
    private ISessionLogic? _currentSessionLogic;

    /// <summary>
    /// Raised with the incoming session before it becomes the current one.
    /// </summary>
    public event Action<ISessionLogic?>? OnSessionChanging;

    public event Action? OnStartProfileSwitch;

    public IList<Profile?> Profiles { get; protected set; } = [];

    public Profile? SelectedProfile { get; protected set; }

    /// <summary>
    /// Set when the selected profile is selected again, so that the session is chosen anew among
    /// its group.
    /// </summary>
    public bool SelectionRefreshed { get; set; }

    public IReadOnlyList<ISessionLogic> Sessions => SessionLogics;

    public ISessionLogic? CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    public void AddSession(ISessionLogic session) => SessionLogics.Add(session);

    public void RemoveSession(ISessionLogic session) => SessionLogics.Remove(session);

    protected void StartProfileSwitch() => OnStartProfileSwitch?.Invoke();

    /// <summary>
    /// The sessions of the selected profile, or of every profile in its group.
    /// </summary>
    public IEnumerable<ISessionLogic> GetSessionsForCurrentProfile() => SessionLogics.Where(IsInSelection);

    public bool IsInSelection(ISessionLogic session)
    {
        var selected = SelectedProfile;
        return selected != null && (session.Profile.ExtractedId == selected.ExtractedId ||
                                    selected.Grouping != null && session.Profile.Grouping == selected.Grouping);
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        foreach (var session in GetSessionsForCurrentProfile())
        {
            session.UnavailableAt = default;
        }
    }
}
