/*
 * Implemented once per profile. On each pass, SessionCollectionLogic calls ProcessAsync on the
 * current session, then EvaluateIdleTimeoutAsync. It also forwards the user's commands to it.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// One profile's session as the UI and the session collection see it.
/// </summary>
public interface ISessionLogic
{
    IActionCenter ActionCenter { get; }
    ControllerDefinedClientSettings? ClientSettings { get; }
    string? HelpUrl { get; }
    Profile Profile { get; set; }
    SessionDetailsHandler SessionDetailsHandler { get; }
    ConnectionStatus ConnectionStatus { get; }
    bool IsSuspended { get; }
    /// <summary>
    /// Default means not marked. Group members are tried in ascending order of this value, and one
    /// that answers is reset to default.
    /// </summary>
    DateTimeOffset UnavailableAt { get; set; }
    ITokenProvider TokenProvider { get; }
    /// <summary>
    /// True stops the search at this session. False goes on to the next member, and null stops the
    /// search with no choice.
    /// </summary>
    Task<bool?> IsControllerReachable(CancellationToken cancellationToken);
    Task LogExtraInfoAsync(string systemTempDir);
    Task ProcessAsync(Time currentTime);
    void Logout(bool removeCredentials, ErrorMessage? errorMessage = null);
    Task SuspendAsync(bool byPolicy = false);
    void Resume();
    void PortalBannerShown();
    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);
    Task AbortPendingUserActionsAsync(Type type);
    Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime);
    /// <summary>
    /// Called after the session is removed from the collection.
    /// </summary>
    ValueTask DisposeAsync();
}
