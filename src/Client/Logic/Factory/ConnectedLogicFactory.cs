using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the parts of a signed-in session.
/// </summary>
public class ConnectedLogicFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
    ISystemInformationProvider systemInformationProvider, ControllerApi controllerApi, IActionCenterSession actionCenter,
    ISettingsManager settingsManager, Func<Task<IVpnDriver>> getVpnDriverAsync)
{
    private const int UpdateDeviceClaimsFrequencySeconds = 300;

    public Task<SiteStatusProvider> CreateSiteStatusProviderAsync(LoginData loginData) =>
        Task.FromResult(new SiteStatusProvider(tokenProvider, certificateProvider));

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) =>
        new DeviceNetworkLogic(tokenProvider, siteStatusProvider, systemInformationProvider);

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider) => new(siteStatusProvider, getVpnDriverAsync);

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) =>
        new(actionCenter, settingsManager, controllerApi, loginData);

    public SitesLogic CreateSitesLogic(ITokenProvider sessionTokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider) => new(sessionTokenProvider, userActionLifeCycleLogic, siteStatusProvider);

    public ClientAppLogic CreateClientAppLogic(ITokenProvider sessionTokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic) => new(sessionTokenProvider, sitesLogic, userActionLifeCycleLogic);

    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider) =>
        new(loginData.ControllerUrl, loginData.IdentityProvider, controllerApi, userActionLifeCycleLogic, tokenProvider,
            certificateProvider, siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
}
