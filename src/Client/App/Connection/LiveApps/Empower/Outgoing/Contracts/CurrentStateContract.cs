/*
 * Builds the snapshot sent to the UI. FromStatusProvider reads connection status, profiles,
 * session, pending actions, shortcuts, settings, controller settings and update data into one
 * object. Pending actions are read once and used both for the action list and for the error, so
 * the two come from the same moment.
 */
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// What the UI shows, read from the status provider each time it is sent.
/// </summary>
public class CurrentStateContract
{
    /// <summary>
    /// The connection status is sent as the enum member's name.
    /// </summary>
    public string ConnectionStatus { get; set; } = "";
    public bool Suspended { get; set; }
    public List<ProfileStateContract> Profiles { get; set; } = [];
    public string? SelectedProfile { get; set; }
    public SessionDetails? Session { get; set; }
    public List<UserActionStateContract> Actions { get; set; } = [];
    public IReadOnlyList<Logic.Components.ClientApps.ClientApp> Shortcuts { get; set; } = [];
    public SettingsStateContract? Settings { get; set; }
    public UiControllerSettingsContract? ControllerSettings { get; set; }
    public UpdateClientData? Update { get; set; }
    public string? Error { get; set; }

    public static CurrentStateContract FromStatusProvider(StatusProvider statusProvider)
    {
        var setup = statusProvider.AppSettings.Setup;
        var actions = statusProvider.GetPendingConsumerActions();
        return new CurrentStateContract
        {
            ConnectionStatus = statusProvider.ConnectionStatus.ToString(),
            Suspended = statusProvider.Suspended,
            Profiles = setup.Profiles.OfType<Logic.Components.Profiles.Profile>()
                .Select(profile => new ProfileStateContract { Id = profile.ExtractedId, Name = profile.Name }).ToList(),
            SelectedProfile = setup.SelectedProfile?.ExtractedId,
            Session = statusProvider.SessionDetailsHandler.SessionDetails,
            Actions = actions.OfType<IUserAction>()
                .Select(action => new UserActionStateContract { Id = action.Id, Kind = action.GetType().Name, Details = action }).ToList(),
            Shortcuts = statusProvider.AppShortcutStore.Shortcuts,
            Settings = new SettingsStateContract
            {
                AutoStart = statusProvider.AppSettings.AutoStart,
                AutoSaml = statusProvider.AppSettings.AutoSaml,
                PinCaching = statusProvider.AppSettings.PinCaching,
                NoIntroMessage = statusProvider.AppSettings.NoIntroMessage,
                AutoLogin = statusProvider.ShouldAutoLogin,
                HasPendingVersionUpdate = statusProvider.HasPendingVersionUpdate
            },
            ControllerSettings = UiControllerSettingsContract.FromControllerSettings(statusProvider.ClientSettings),
            Update = statusProvider.AppSettings.UpdateClientData,
            Error = actions.FindFirstLoginAction()?.ErrorMessage?.Message ?? setup.ErrorMessage
        };
    }
}

public class ProfileStateContract
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>
/// A pending action: its id to answer it by, its kind, and what it shows.
/// </summary>
public class UserActionStateContract
{
    /// <summary>
    /// This is the id the UI sends back in a RespondGenericContract to answer the action.
    /// </summary>
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public object? Details { get; set; }
}

public class SettingsStateContract
{
    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool PinCaching { get; set; }
    public bool NoIntroMessage { get; set; }
    public bool AutoLogin { get; set; }
    public bool HasPendingVersionUpdate { get; set; }
}
