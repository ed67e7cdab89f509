/*
 * Signs in with the SAML response of the user's answer. The response is moved from the action onto
 * the provider only for the LoginAsync call, then cleared whatever the outcome. A see-other reply
 * carries the identity provider's address, which goes to the UI as a link. The handler then asks
 * again and waits for the answer that brings the response back.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Http.Exceptions;
using Shared.Telemetry;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Signs in through the browser: the controller sends the user to the identity provider's page,
/// whose link goes to the UI; the response comes back with the user's next answer and is sent once.
/// With AutoSaml the first step starts by itself.
/// </summary>
public class SamlLoginHandler(
    IActionCenter actionCenter,
    AppSettings appSettings,
    IControllerLoginApi controllerLoginApi,
    LoginData loginData,
    SigninTelemetryScope signinTelemetry,
    SamlProvider provider)
    : ConnectLoginHandler<SamlLoginAction>(actionCenter, appSettings, controllerLoginApi, loginData, signinTelemetry)
{
    protected override Task HandleCancelAsync(SamlLoginAction action)
    {
        // Drops the provider's token; the sign-in then ends as cancelled.
        provider.DiscardToken();
        return Task.CompletedTask;
    }

    protected override Task DefaultActionDataAsync(SamlLoginAction action) => Task.CompletedTask;

    /// <summary>
    /// Both must hold. For example, allowAutoLogin true with AutoSaml false asks the user first.
    /// </summary>
    protected override Task<bool> CanAutoLoginAsync(bool allowAutoLogin) => Task.FromResult(allowAutoLogin && AppSettings.AutoSaml);

    protected override void RemoveErrorMessages(SamlLoginAction action)
    {
        action.ErrorMessage = null;
    }

    protected override async Task HandleInputAsync(SamlLoginAction action)
    {
        if (action.SwitchUser)
        {
            provider.DiscardToken();
        }

        // Taking the response off the action means a later answer without a fresh response does
        // not send this one again.
        provider.SamlResponse = action.SamlResponse;
        action.SamlResponse = null;
        try
        {
            await LoginAsync().ConfigureAwait(false);
            await FinishAsync(LoginState.LoggingIn).ConfigureAwait(false);
            return;
        }
        catch (HttpSeeOtherException e)
        {
            // A Location sends the user on to the identity provider, and the action is asked again
            // without an error. Without a Location, the user sees SamlFailed.
            if (e.Body.ToObject<SeeOtherContract>()?.Location is { } location)
            {
                Debug.Log.Info("Sign-in continues at the identity provider.");
                actionCenter.SendSamlLink(location, action.LiveAppInstance);
            }
            else
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.SamlFailed);
            }
        }
        catch (CollectiveFailoverPendingException)
        {
            // No new input is requested here, so the sign-in's result stays open.
            Debug.Log.Info("Browser sign-in aborted due to collective failover.");
            return;
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
        }
        finally
        {
            provider.SamlResponse = null;
        }

        // Reached after a see-other reply or an error message.
        await RequestNewInputAsync(action).ConfigureAwait(false);
    }
}
