/*
 * Handles the UI's profile calls: switching, removing and creating profiles, checking a controller
 * URL and accepting user approval, each passed to the status provider or its setup logic. A link
 * can instead carry a SAML response, which goes to the pending sign-in. Each call answers with
 * something the UI can check, such as the profile id or the flag that changed.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Action = Shared.Client.Logic.Components.Ui.ProviderActions.Action;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Url;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // The requested id is echoed back as given, not read back from the status provider.
        statusProvider.SwitchProfile(Contract.Profile!);
        return Task.FromResult<object?>(Contract.Profile);
    }
}

public class RemoveProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // Profiles are matched by ExtractedId, with null entries skipped by the lambda; an unknown
        // id is refused with LocalRpcException.
        var profile = statusProvider.AppSettings.Setup.Profiles.FirstOrDefault(p => p?.ExtractedId == Contract.Profile)
                      ?? throw new LocalRpcException($"No profile '{Contract.Profile}'.");
        statusProvider.SetupLogic.RemoveProfileAsync(profile);
        return Task.FromResult<object?>(profile.ExtractedId);
    }
}

public class AbortProfileSelectionContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        statusProvider.AbortProfileSelection();
        // The answer is ProfileSelectionOngoing as read after the abort.
        return Task.FromResult<object?>(statusProvider.ProfileSelectionOngoing);
    }
}

/// <summary>
/// A link of the client's scheme carries the identity provider's response to the pending browser
/// sign-in. A profile link becomes a profile and the selected one; with AutoLogin its sign-in may
/// start by itself.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // A URL that UrlFormatter yields a SAML response from is a sign-in answer; any other URL
        // is treated as a profile link further down.
        if (UrlFormatter.SamlResponse(Contract.Url) is { } samlResponse)
        {
            // A pending action whose answer kind is External takes the response first; only when
            // there is none does the pending SamlLoginAction get it.
            if (statusProvider.GetPendingConsumerActions().OfType<Action>().FirstOrDefault(a => a.Answer?.Kind == AnswerKind.External) is
                { } browserAnswer)
            {
                await browserAnswer.SubmitAsync(new UserAnswer(AnswerKind.External, samlResponse)).ConfigureAwait(false);
                return browserAnswer.Id;
            }

            // With neither kind of action pending, PendingAction throws and the response is not
            // used.
            var action = PendingAction<SamlLoginAction>(statusProvider);
            action.SamlResponse = samlResponse;
            await action.SubmitInputAsync().ConfigureAwait(false);
            return action.Id;
        }

        // A null Url is passed on as an empty string.
        var profile = await statusProvider.SetupLogic.CreateNewProfileAsync(Contract.Url ?? "").ConfigureAwait(false);
        // AutoLogin is optional: null leaves ShouldAutoLogin as it was, while true or false
        // overwrites it.
        if (Contract.AutoLogin is { } autoLogin)
        {
            statusProvider.ShouldAutoLogin = autoLogin;
        }

        return profile.ExtractedId;
    }
}

public class ValidateUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        try
        {
            // Only the returned URL is used, and its string form is the answer; the out value is
            // discarded.
            var url = UrlFormatter.ValidateControllerUrl(Contract.Url ?? "", statusProvider.ProfilesControlledByAdminCollectives, out _);
            return Task.FromResult<object?>(url.ToString());
        }
        catch (UrlException e)
        {
            // The URL error becomes an ErrorMessageException with its user-friendly text, which
            // EmpowerIncomingContractLogic turns into a LocalRpcException carrying that message
            // and code.
            throw new ErrorMessageException(e.UserFriendlyError);
        }
    }
}

public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : ContractLogic<VerifyUserApprovalContract>(contract)
{
    public override async Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // The answer is true once acceptance has finished; a failure surfaces as the awaited
        // exception instead.
        await statusProvider.SetupLogic.AcceptUserApprovalAsync().ConfigureAwait(false);
        return true;
    }
}
