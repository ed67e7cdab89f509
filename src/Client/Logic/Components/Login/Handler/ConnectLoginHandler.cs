/*
 * Base for login handlers that talk to the controller. It holds the settings, the login API and
 * the shared LoginData, and it initializes the controller connection on first need, before a login
 * or a provider lookup. A semaphore with a single slot serializes that initialization with
 * DisposeAsync, so disposal waits for any initialization in progress. LoginAsync copies onboarding
 * OTP details into LoginData before rethrowing, and it turns an IOException into an
 * IOErrorMessageException carrying a connection message.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Telemetry;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
    protected readonly AppSettings AppSettings;
    protected readonly IControllerLoginApi LoginApi;
    protected readonly LoginData LoginData;

    /// <summary>
    /// Uses a fresh AuthenticationDisplayMessages; the other overload lets a caller supply its own.
    /// </summary>
    protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi loginApi, LoginData loginData, SigninTelemetryScope signinTelemetry)
        : this(actionCenter, appSettings, loginApi, loginData, signinTelemetry, new AuthenticationDisplayMessages())
    {
    }

    protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi loginApi, LoginData loginData, SigninTelemetryScope signinTelemetry, AuthenticationDisplayMessages displayMessages) : base(actionCenter, loginData, signinTelemetry)
    {
        AppSettings = appSettings;
        LoginApi = loginApi;
        LoginData = loginData;
        _displayMessages = displayMessages;
    }

    private readonly AuthenticationDisplayMessages _displayMessages;

    /// <summary>
    /// An initial and maximum count of 1 lets only one of InitializeAsync or DisposeAsync hold it
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public override async ValueTask DisposeAsync()
    {
        // Waiting here keeps base disposal from running while the controller is being initialized.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await base.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    protected async Task LoginAsync()
    {
        try
        {
            await InitializeAsync(LoginData).ConfigureAwait(false);
            await LoginApi.LoginAsync(LoginData, _displayMessages).ConfigureAwait(false);
        }
        catch (OnBoardingOtpException e)
        {
            // These values are copied before the rethrow so the onboarding state can read them
            // from the shared LoginData.
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            LoginData.OnBoardingUsername = e.Username;
            throw;
        }
        catch (IOException)
        {
            // The raw I/O failure becomes a message exception, which callers show to the user or
            // use to leave auto-login.
            throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
        }
    }

    protected async Task<ProviderNameObject?> FetchProviderDetailsAsync()
    {
        await InitializeAsync(LoginData).ConfigureAwait(false);
        // Without a provider name, null is returned and the API is not called.
        if (LoginData.IdentityProvider.Name == null)
        {
            Debug.Log.Warn("Provider name is null. Cannot get provider details.");
            return null;
        }
        return await LoginApi.GetProviderDetailsAsync(LoginData.IdentityProvider.Name).ConfigureAwait(false);
    }

    private async Task InitializeAsync(LoginData loginData)
    {
        await _lock.WaitAsync().ConfigureAwait(false);

        try
        {
            // The check runs inside the lock, so a second caller waits until any initialization in
            // progress ends before it checks.
            if (!LoginApi.IsControllerInitialized())
            {
                if (loginData.IdentityProvider.Name == null)
                {
                    Debug.Log.Warn("Login data identity provider name is null. Cannot initialize controller.");
                    // This returns without initializing; the finally block still releases the
                    // lock, and LoginAsync goes on to call the API.
                    return;
                }
                await LoginApi.InitializeControllerAsync(loginData.ControllerUrl, identityProviderName: loginData.IdentityProvider.Name).ConfigureAwait(false);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    protected Task<IOtpSeed> InitializeOnBoardingOtpSeedAsync()
    {
        return LoginApi.InitializeOnBoardingOtpSeedAsync();
    }
}
