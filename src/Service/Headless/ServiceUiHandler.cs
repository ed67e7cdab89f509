/*
 * Answers the headless service's status, reload and logout calls from a StatusProvider, the
 * configurator manager and the platform tools. The constructor subscribes to the setup logic's
 * initialize-setup event and Dispose unsubscribes, so the handler must be disposed for that hook
 * to go away. GetStatus builds a fresh snapshot on each call and picks the first error it finds.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;

namespace Shared.Service.Headless;

/// <summary>
/// The headless service's side of the configurator: its status, reload and sign-out. It keeps the
/// last result of creating the setup, so a status shows why no profile was made.
/// </summary>
public class ServiceUiHandler : IServiceConfigHandler, IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configuratorManager;
    private readonly IPlatformTools _platformTools;
    /// <summary>
    /// Each setup result overwrites this field, including a null one, so a later successful setup
    /// clears an earlier error.
    /// </summary>
    private string? _setupError;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configuratorManager, IPlatformTools platformTools)
    {
        _statusProvider = statusProvider;
        _configuratorManager = configuratorManager;
        _platformTools = platformTools;
        // Removed again in Dispose; until then the event keeps a reference to this handler.
        _statusProvider.SetupLogic.OnInitializeSetupResult += HandleInitializeSetupResult;
    }

    /// <summary>
    /// Paused while another client runs on this machine.
    /// </summary>
    public bool Suspended => !_platformTools.ShouldIBeRunning;

    public Task ReloadAsync() => _configuratorManager.ReloadConfigurationAsync();

    public void Logout()
    {
        _statusProvider.Logout(false);
    }

    public StatusResponseContract GetStatus(StatusContract? statusContract)
    {
        var setup = _statusProvider.AppSettings.Setup;
        var details = _statusProvider.SessionDetailsHandler.SessionDetails;
        // Error takes the first non-null of three sources: the message of the first pending login
        // action, the setup's own error, then the last initialize-setup error. For example, with
        // no login action and no setup error, a failed setup still shows. Suspended is true when
        // either the platform says this client should not run or the provider itself is suspended.
        return new StatusResponseContract
        {
            ConnectionStatus = _statusProvider.ConnectionStatus.ToString(),
            Profile = setup.SelectedProfile?.Name,
            User = details.Username,
            Sites = details.Sites.Select(site => new SiteStatusContract
            {
                Name = site.Name, Description = site.Description, State = site.SiteState.ToString(), Gateway = site.Gateway
            }).ToList(),
            Suspended = Suspended || _statusProvider.Suspended,
            Error = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.ErrorMessage?.Message
                    ?? setup.ErrorMessage ?? _setupError
        };
    }

    private void HandleInitializeSetupResult(string? errorMessage)
    {
        // A null message means the setup was created, and the log shows it that way.
        Log.Info($"Setup result: '{errorMessage ?? "created"}'");
        _setupError = errorMessage;
    }

    public void Dispose()
    {
        _statusProvider.SetupLogic.OnInitializeSetupResult -= HandleInitializeSetupResult;
    }
}
