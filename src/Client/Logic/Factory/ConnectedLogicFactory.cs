/*
 * Builds the per-session logic parts once a user is signed in. Each part is made from the
 * session's token, certificate and controller objects plus the shared driver getter and platform
 * tools. Every Create call returns a new instance. The exception is _clientAppSource: one instance
 * is shared by every SitesLogic and ClientAppLogic this factory makes. The caller passes in the
 * SiteStatusProvider, so the parts built around it all see the same site state.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the parts of a signed-in session.
/// </summary>
public class ConnectedLogicFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
    ISystemInformationProvider systemInformationProvider, ControllerApi controllerApi, ActionCenter actionCenter,
    ISettingsManager settingsManager, Func<Task<IVpnDriver>> getVpnDriverAsync, IDeviceClaimsTokenConsumer deviceClaimsTokenConsumer,
    LogPackageHandler logPackageHandler, Fido2Authenticator securityKey, IPlatformTools platformTools)
{
    /// <summary>
    /// This one instance links the sites logic, which fills it, with the client app logic, which
    /// reads it.
    /// </summary>
    private readonly ClientAppSource _clientAppSource = new();

    /// <summary>
    /// Handed to ControllerLogic as the device-claims update interval.
    /// </summary>
    private const int UpdateDeviceClaimsFrequencySeconds = 300;

    /// <summary>
    /// Returns an already completed task holding a new provider.
    /// </summary>
    public Task<SiteStatusProvider> CreateSiteStatusProviderAsync(LoginData loginData) =>
        Task.FromResult(new SiteStatusProvider(tokenProvider, certificateProvider));

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) =>
        new DeviceNetworkLogic(tokenProvider, siteStatusProvider, systemInformationProvider);

    /// <summary>
    /// The driver getter is passed on uncalled, so VpnDriverLogic obtains the driver on its first
    /// ProcessAsync.
    /// </summary>
    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider) => new(siteStatusProvider, getVpnDriverAsync, platformTools);

    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) =>
        new(actionCenter, settingsManager, controllerApi, loginData, securityKey);

    /// <summary>
    /// The sites reach their gateways' control channels through the VPN driver that carries their
    /// tunnels; it exists by the time a tunnel is up.
    /// </summary>
    public SitesLogic CreateSitesLogic(ITokenProvider sessionTokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider)
    {
        // The lambda runs on each Create(siteId). It waits synchronously on the driver task, then
        // casts the driver to the control channel interface. A driver that does not implement that
        // interface makes the cast throw InvalidCastException. With the getter LogicFactory passes
        // in, the task comes from one AsyncLazy, so later creations wait on the same task.
        var controlChannels = new VpnDriverControlChannelFactory(() =>
            (IVpnDriverControlChannelCommunication)getVpnDriverAsync().GetAwaiter().GetResult());
        // The gateway logic gets the control channel factory together with the session's tokens,
        // device claims consumer and log package handler.
        var gatewayLogicFactory = new GatewayLogicFactory(controlChannels, sessionTokenProvider, deviceClaimsTokenConsumer,
            siteStatusProvider, userActionLifeCycleLogic, logPackageHandler);
        return new SitesLogic(sessionTokenProvider, userActionLifeCycleLogic, siteStatusProvider, gatewayLogicFactory, _clientAppSource);
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider sessionTokenProvider, SitesLogic sitesLogic,
        UserActionLifeCycleLogic userActionLifeCycleLogic) => new(userActionLifeCycleLogic, _clientAppSource, actionCenter);

    /// <summary>
    /// The controller URL and identity provider come from the login data; the device-claims
    /// interval is the constant above.
    /// </summary>
    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic,
        SiteStatusProvider siteStatusProvider) =>
        new(loginData.ControllerUrl, loginData.IdentityProvider, controllerApi, userActionLifeCycleLogic, tokenProvider,
            certificateProvider, siteStatusProvider, UpdateDeviceClaimsFrequencySeconds);
}
