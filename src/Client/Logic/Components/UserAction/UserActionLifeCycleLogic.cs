/*
 * Receives consumables and gateway remedies and wraps each in an action of the action center. For
 * each action it starts a background task that waits for the user's answer and carries it out
 * against the controller. Every started action is kept with its task in a lock-guarded list until
 * ProcessAsync sees that task complete. The current app's remedies are also kept apart, so the
 * next set can replace them. Remedy answers are retried with the controller's error until they are
 * accepted or dismissed, and browser sign-ins, FIDO2 signing and RADIUS re-initialisation all run
 * inside that loop.
 */
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns what the session has for the user into actions of the action center, and carries out
/// the user's answers. An action waits for its answer off the business loop.
/// </summary>
public class UserActionLifeCycleLogic(IActionCenter actionCenter, ISettingsManager settingsManager,
    ControllerApi controllerApi, LoginData loginData, Fido2Authenticator securityKey)
    : IRemedyConsumer, IUserActionInteractionProvider, IAsyncDisposable
{
    /// <summary>
    /// How long a token-renewal one-time password waits for its answer before the renewal is
    /// reported expired.
    /// </summary>
    private static readonly TimeSpan OtpTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Every action started here, with the task that answers it; guarded by locking the list
    /// itself, and pruned only by ProcessAsync once a task completes.
    /// </summary>
    private readonly List<(IAction Action, Task Answer)> _shown = [];
    /// <summary>
    /// The current app's remedy actions; swapped as a whole under the _shown lock, so
    /// TryRemoveExisting takes back exactly the set it replaced.
    /// </summary>
    private List<RemedyAction> _interaction = [];

    /// <summary>
    /// Returns at once: the answer is awaited by a task started on the thread pool, not by the
    /// caller.
    /// </summary>
    public Task ConsumeAsync(IConsumable consumable)
    {
        // The guarded message-of-the-day arm must stay before the plain one, which catches
        // messages already confirmed for that host and yields null. The cast on the OtpAction arm
        // gives the arms the common type IAction that var needs.
        var action = consumable switch
        {
            PasswordWarningConsumable warning => new PasswordExpirationAction(warning.Message, warning.Expires),
            MotdConsumable motd when !settingsManager.IsConfirmedMessageOfTheDay(motd.Host, motd.Message) =>
                new MessageOfTheDayAction(motd.Host, motd.Message),
            MotdConsumable => null,
            ProfileConfigurationUpdateConsumable update => new ProfileConfigurationUpdateAction(update.ApplyProfileConfiguration),
            UnsupportedShortcutConsumable shortcut => new UnsupportedShortcutAction(shortcut.Source),
            TokenRenewalConsumable renewal => new TokenRenewalAction(renewal.OnDone),
            RenewalMfaConsumable mfa => (IAction)new OtpAction(mfa.OtpMessage, OtpTimeout),
            _ => null
        };
        // Null means no prompt: nothing is tracked and no task is started.
        if (action == null)
        {
            Log.Debug($"Nothing to show for '{consumable.GetType().Name}'.");
            return Task.CompletedTask;
        }

        lock (_shown)
        {
            // The task is stored with its action so that ProcessAsync can tell when answering has
            // ended.
            _shown.Add((action, Task.Run(() => AnswerAsync(action, consumable))));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A gateway's remedy becomes an action the user answers.
    /// </summary>
    public Task ConsumeAsync(Remedy remedy, ConsumableProperties properties)
    {
        // Remedies from this path are not put in _interaction, so TryRemoveExisting never takes
        // them back.
        var action = new RemedyAction(remedy);
        lock (_shown)
        {
            _shown.Add((action, Task.Run(() => AnswerRemedyAsync(action))));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Single-consumable form of the call below; a consumable that is not a Remedy yields no
    /// action, so its listener is never called.
    /// </summary>
    public Task CreateUserInteractionAsync(IConsumable consumable, IUserActionEndListener listener, ConsumableProperties properties) =>
        CreateMultipleUserInteractionsAsync([consumable], listener, properties);

    /// <summary>
    /// An app's remedies, shown in place of the ones of the app before; the listener hears when one
    /// of them is answered, and not when it is dismissed.
    /// </summary>
    public Task CreateMultipleUserInteractionsAsync(List<IConsumable> consumables, IUserActionEndListener listener, ConsumableProperties properties)
    {
        // Takes back the previous app's remedies before the new ones are stored, so the new set
        // replaces them.
        TryRemoveExisting();
        // Only Remedy consumables become actions, and each one carries the shared properties, such
        // as an app's display name and full-window flag.
        var actions = consumables.OfType<Remedy>().Select(remedy => new RemedyAction(remedy) { Properties = properties }).ToList();
        lock (_shown)
        {
            _interaction = actions;
            // One task per remedy: the listener is called once for each remedy that is answered,
            // so two answered remedies call it twice, and a dismissed or failed one never does.
            _shown.AddRange(actions.Select(action => ((IAction)action, Task.Run(async () =>
            {
                if (await AnswerRemedyAsync(action).ConfigureAwait(false))
                {
                    listener.UserActionFinished();
                }
            }))));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Empties _interaction under the lock, then asks the action center to take back each action it
    /// held.
    /// </summary>
    public void TryRemoveExisting()
    {
        List<RemedyAction> existing;
        lock (_shown)
        {
            (existing, _interaction) = (_interaction, []);
        }

        foreach (var action in existing)
        {
            // The removal is started but not awaited; its task is discarded, so a failure there is
            // not seen here.
            _ = actionCenter.RemoveRequestAsync(action);
        }
    }

    /// <summary>
    /// Consumes in order; each call only starts a background task, so this waits for no answer.
    /// </summary>
    public async Task ConsumeAsync(IEnumerable<IConsumable> consumables)
    {
        foreach (var consumable in consumables)
        {
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Takes back the shown actions of the type.
    /// </summary>
    public async Task RemoveRequestsAsync(Type type)
    {
        // IsInstanceOfType also matches subclasses of the type, and removal is awaited over a
        // snapshot taken outside the lock.
        foreach (var action in Shown().Where(type.IsInstanceOfType))
        {
            await actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Forgets answered actions and takes back password warnings that have passed.
    /// </summary>
    public async Task ProcessAsync()
    {
        lock (_shown)
        {
            // Drops entries whose answering task has completed, whether it succeeded or not.
            _shown.RemoveAll(shown => shown.Answer.IsCompleted);
        }

        // A warning with no expiry never matches, since comparing a null DateTime? gives false;
        // Expires is compared with the current UTC time.
        foreach (var warning in Shown().OfType<PasswordExpirationAction>().Where(w => w.Expires < DateTime.UtcNow))
        {
            await actionCenter.RemoveRequestAsync(warning).ConfigureAwait(false);
        }
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool interactive) => new(identityProvider, interactive);

    /// <summary>
    /// A token renewal ended: its prompt is taken back.
    /// </summary>
    public Task TokenRenewalResultAsync(PostAuthenticationResponse? result) => RemoveRequestsAsync(typeof(TokenRenewalAction));

    public async ValueTask DisposeAsync()
    {
        // Takes back every tracked action with the silent flag set; the answering tasks are not
        // awaited here.
        foreach (var action in Shown())
        {
            await actionCenter.RemoveRequestAsync(action, true).ConfigureAwait(false);
        }
    }

    private List<IAction> Shown()
    {
        lock (_shown)
        {
            // Copies the actions under the lock so that callers can await each one without holding
            // it; C# allows no await inside a lock.
            return _shown.Select(shown => shown.Action).ToList();
        }
    }

    /// <summary>
    /// Runs on the thread pool for each non-remedy action; every exception is logged here, so the
    /// task does not fault and ProcessAsync can still prune it.
    /// </summary>
    private async Task AnswerAsync(IAction action, IConsumable? consumable)
    {
        try
        {
            if (consumable is RenewalMfaConsumable mfa)
            {
                // The renewal code has its own timed wait, so it skips the general path below.
                await AnswerMfaAsync((OtpAction)action, mfa).ConfigureAwait(false);
                return;
            }

            // Once this returns, the action's state and answer decide what follows.
            await actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
            // A cancelled renewal skips Done, so the session is not told to go on.
            if (action is TokenRenewalAction renewal && renewal.State != ActionState.Cancelled)
            {
                // Only an External answer under a SAML provider renews through the browser; any
                // other answer goes straight to Done.
                if (renewal.Answer?.Kind == AnswerKind.External && loginData.IdentityProvider is SamlProvider saml)
                {
                    await RenewThroughBrowserAsync(renewal, saml).ConfigureAwait(false);
                }

                renewal.Done();
            }

            // Each non-MFA action is taken back once it is handled, whether it was answered or
            // cancelled.
            await actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error($"User action '{action.GetType().Name}' failed: {e.Message}");
        }
    }

    /// <summary>
    /// A one-time password (its seed asked for first) or the password again goes to the controller,
    /// whose new claims token grants the remedy's claim and reaches the gateways; a refused answer
    /// asks again with its error. A message read or a reason given ends the remedy, and an answer
    /// ends its one-of group.
    /// </summary>
    private async Task<bool> AnswerRemedyAsync(RemedyAction action)
    {
        try
        {
            if (action.Remedy is RemedyOtp otp)
            {
                // A failed initialisation leaves Seed null, so the answer is sent with no RADIUS
                // state, a timeout of 0 and no FIDO2 signing.
                action.Seed = await InitializeRemedySeedAsync(otp).ConfigureAwait(false);
            }

            // Asks until an answer is accepted: each refused answer's error is put on the action
            // and the same action is requested again.
            while (true)
            {
                await actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
                // Dismissal, or finishing from elsewhere, ends the remedy without an answer, so
                // the caller's listener is not called.
                if (action.State is ActionState.Cancelled or ActionState.Finished)
                {
                    return false;
                }

                action.ErrorMessage = await ApplyRemedyAnswerAsync(action).ConfigureAwait(false);
                // A null error means the answer was accepted: the action is taken back and true
                // lets the caller notify its listener.
                if (action.ErrorMessage == null)
                {
                    await actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            // Any exception ends the remedy as unanswered, without taking its prompt back here.
            Log.Error($"Remedy '{action.Kind}' failed: {e.Message}");
            return false;
        }
    }

    private async Task<IOtpSeed?> InitializeRemedySeedAsync(RemedyOtp otp)
    {
        var (success, seed) = await controllerApi.InitializeOtpSeedAsync(loginData.IdentityProvider, otp.Properties.ProviderId)
            .ConfigureAwait(false);
        // The seed the controller returns is discarded when it reports no success.
        return success ? seed : null;
    }

    private async Task<ErrorMessage?> ApplyRemedyAnswerAsync(RemedyAction action)
    {
        switch (action.Remedy)
        {
            case RemedyOtp otp:
                // Seed is typed as object on the action; the casts below pick out RADIUS state,
                // timeout, FIDO2 challenge and push options only when the seed has them.
                var seed = action.Seed as IOtpSeed;
                try
                {
                    // When a FIDO2 answer meets a FIDO2 seed, the key signs the challenge with the
                    // answer's value, and the signature goes as Otp; otherwise the typed value
                    // goes. Example: a PushOtp seed with timeout 60 and a Push answer sends Push
                    // true, Timeout 60 and no state. The predicate lets validation see the user
                    // cancel.
                    await controllerApi.ValidateOtpAsync(loginData.IdentityProvider, new OtpRequestInformation
                    {
                        RemedyProperties = otp.Properties,
                        Otp = action.Answer is { Kind: AnswerKind.Fido2 } && seed is FIDO2Otp fido2
                            ? await securityKey.SignAsync(fido2, action.Answer.Value).ConfigureAwait(false)
                            : action.Answer?.Value,
                        State = (seed as RadiusChallenge)?.State,
                        Timeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0,
                        Push = action.Answer?.Kind == AnswerKind.Push,
                        FIDO2 = action.Answer?.Kind == AnswerKind.Fido2,
                        SendPassword = (seed as PushOtp)?.SendPassword == true
                    }, () => action.State == ActionState.Cancelled).ConfigureAwait(false);
                    // Accepted: no error, so the loop ends.
                    return null;
                }
                catch (RadiusReinitializeException e)
                {
                    // A RADIUS restart fetches a fresh seed first, so the retry answers the new
                    // challenge, and the exception's message is shown.
                    action.Seed = await InitializeRemedySeedAsync(otp).ConfigureAwait(false);
                    return new ErrorMessage(e.Message);
                }
                catch (ErrorMessageException e)
                {
                    // A refusal that carries a display message is shown, and the user is asked
                    // again.
                    return e.ErrorMessage;
                }
            case RemedyEnterPassword password:
                try
                {
                    // One credential is sent, picked by answer kind: the password, data signed
                    // with the certificate for the claim, or an External answer's value as SAML
                    // token; any other kind sends none. A certificate answer without a certificate
                    // provider throws inside the try and comes back as the no-certificate message
                    // below.
                    var (valid, errorMessage) = await controllerApi.ValidateEnterPasswordAsync(new EnterPasswordInfo
                    {
                        RemedyProperties = password.Properties,
                        Password = action.Answer?.Kind == AnswerKind.Password ? action.Answer.Value : null,
                        SignedData = action.Answer?.Kind == AnswerKind.Certificate
                            ? loginData.IdentityProvider is CertificateIdentityProvider certificate
                                ? certificate.SignedData(password.Properties.ClaimSuffix, action.Answer.Value)
                                : throw new ErrorMessageException(DisplayMessages.NoAuthenticationCertificate)
                            : null,
                        SamlToken = action.Answer?.Kind == AnswerKind.External ? action.Answer.Value : null
                    }).ConfigureAwait(false);
                    // A refused password returns the controller's message, which is shown on the
                    // next prompt.
                    return valid ? null : errorMessage;
                }
                catch (HttpSeeOtherException e)
                {
                    // The controller redirects to a browser sign-in. With no location, or when the
                    // user cancels, the remedy fails with the SAML message; otherwise the check
                    // runs again with the new answer, for example an External answer whose value
                    // goes as SamlToken.
                    return await BrowserResponseAsync(action, e).ConfigureAwait(false) == null
                        ? new ErrorMessage(DisplayMessages.SamlFailed)
                        : await ApplyRemedyAnswerAsync(action).ConfigureAwait(false);
                }
                catch (ErrorMessageException e)
                {
                    return e.ErrorMessage;
                }
                catch (CryptographicException e)
                {
                    // Signing failures become a display message, and the loop asks again.
                    return new ErrorMessage(e.Message);
                }
            default:
                // Display messages and reasons need no controller call: logging the answer kind,
                // not its value, accepts them.
                Log.Info($"Remedy '{action.Kind}' answered ({action.Answer?.Kind}).");
                return null;
        }
    }

    /// <summary>
    /// A browser sign-in is renewed at the identity provider's page; its response signs the next
    /// claims update in.
    /// </summary>
    private async Task RenewThroughBrowserAsync(TokenRenewalAction renewal, SamlProvider saml)
    {
        try
        {
            // A redirect means the browser must sign in; any other exception reaches the catch in
            // AnswerAsync, which skips Done and the removal.
            await controllerApi.UpdateClaimsTokenAsync(saml).ConfigureAwait(false);
        }
        catch (HttpSeeOtherException e)
        {
            // Stored even when null, which happens when the link was missing or the user
            // cancelled.
            saml.SamlResponse = await BrowserResponseAsync(renewal, e).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The controller sends the user to the identity provider: its link goes to the UI, and the
    /// browser's response comes back as the action's next answer.
    /// </summary>
    private async Task<string?> BrowserResponseAsync(Ui.ProviderActions.Action action, HttpSeeOtherException e)
    {
        // The 303 body must carry a location; without one there is nothing to open.
        if (e.Body.ToObject<SeeOtherContract>()?.Location is not { } location)
        {
            return null;
        }

        // The link is sent with no live app instance.
        actionCenter.SendSamlLink(location, null);
        // Waits on the same action again; its answer replaces the one that led to the redirect.
        await actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        // Only cancellation is checked; otherwise the current answer's value, which may be null,
        // is returned.
        return action.State == ActionState.Cancelled ? null : action.Answer?.Value;
    }

    /// <summary>
    /// The code renews the sign-in through the controller; no answer in time, or a refused code,
    /// ends it.
    /// </summary>
    private async Task AnswerMfaAsync(OtpAction action, RenewalMfaConsumable mfa)
    {
        // Not awaited: WaitForOtpAsync does the waiting, with its five-minute limit.
        _ = actionCenter.RequestNewInputAsync(action);
        // False both on timeout and when the user dismisses the prompt, since a cancelled action
        // counts as unanswered; both report expiry.
        if (!await action.WaitForOtpAsync().ConfigureAwait(false))
        {
            mfa.OnExpired();
            await actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
            return;
        }

        try
        {
            // The code is checked as already enrolled with no input type, and a missing answer
            // goes as an empty string.
            var response = await controllerApi.ValidateOnBoardingOtpAsync(loginData.IdentityProvider, new NoSeed(null),
                action.Answer?.Value ?? "", () => action.State == ActionState.Cancelled).ConfigureAwait(false);
            // A null response reports neither success nor failure.
            if (response != null)
            {
                await mfa.OnSuccess(response).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is ErrorMessageException or Shared.Http.Exceptions.HttpException or IOException)
        {
            // Only these failure kinds report OnFailed; any other exception skips the removal
            // below and is logged by AnswerAsync.
            Log.Warn($"The one-time password did not renew the sign-in: {e.Message}");
            mfa.OnFailed();
        }

        // Taken back after success, a null response or a handled failure.
        await actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
    }
}
