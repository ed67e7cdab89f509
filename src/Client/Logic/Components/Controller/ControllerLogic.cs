/*
 * Runs the client's periodic exchange with a controller. Each ProcessAsync call with the current
 * time is gated by an increasing retry timer. A pass that completes resets that timer to default.
 * Certificate, HTTP, I/O and JSON failures are logged and leave the timer started but not reset.
 * The private _tokenUpdateStatus field holds the next token step, and the Should* predicates
 * combine it with API initialization, certificate presence and token validity. MFA, token-renewal
 * and password-warning consumables report back through callbacks that move that state, while
 * device-claims updates follow a separate timer that can be forced due.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    private readonly ControllerUrl _controllerUrl;
    private readonly IdentityProvider _identityProvider;
    private ProviderHandler _providerHandler;

    /// <summary>
    /// Starts as NoUpdate, the enum's default member, until a handler or callback moves it.
    /// </summary>
    private TokenUpdateStatus _tokenUpdateStatus;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly RetryTimer _controllerRetryTimer;
    private readonly RetryTimer _updateDeviceClaimsRetryTimer;
    private readonly ControllerApi _controllerApi;
    private readonly ISiteStatusProvider _siteStatusProvider;

    public event LogoutDelegate OnLogout;
    public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
    /// <summary>
    /// Initialized with a handler returning false, so the event has a subscriber even when no other
    /// code adds one.
    /// </summary>
    public event Func<Task<bool>> OnCollectiveFailoverTriggeredAsync = () => Task.FromResult(false);
    /// <summary>
    /// Set again after every new claims token, so the next-CA check is offered once more after each
    /// login.
    /// </summary>
    private bool _checkNextCaCertificate = true;
    
    public ControllerLogic(ControllerUrl controllerUrl, IdentityProvider identityProvider,
        ControllerApi controllerApi, UserActionLifeCycleLogic userActionLifeCycleLogic, ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider, int updateDeviceClaimsFrequencySeconds)
    {
        _controllerUrl = controllerUrl;
        _identityProvider = identityProvider;
        _controllerApi = controllerApi;
        _siteStatusProvider = siteStatusProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _tokenProvider = tokenProvider;
        // Both validities start as Valid, so ShouldUpdateEntitlementToken and
        // ShouldUpdateDeviceClaims are not blocked by validity before any token check.
        _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
        // Created in the Due state, so the first ProcessAsync call passes the due check at once.
        _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.TimerState.Due);
        _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds, RetryTimer.TimerState.Running);
        _certificateProvider = certificateProvider;
    }

    /// <summary>
    /// States of the token update sequence; the predicates below read it to choose the next
    /// controller call.
    /// </summary>
    private enum TokenUpdateStatus
    {
        NoUpdate,
        UpdateEntitlement,
        UpdateClaimsToken,
        StartTokenRenewal,
        TokenRenewalOngoing,
        RefreshClaimsToken,
        WaitingForMfa
    }

    public async Task DisposeAsync()
    {
        try
        {
            Log.Info($"Logging out from controller.");
            var logoutTask = _controllerApi.LogOutAsync();
            // WaitAsync throws TimeoutException after 3 seconds but does not cancel the logout
            // task itself; CleanUp below runs whether logout succeeded, timed out or failed.
            await logoutTask.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            Log.Debug($"Logout successful.");
        }
        catch (TimeoutException)
        {
            Log.Info("Logout timed out after 3 seconds.");
        }
        catch (Exception e)
        {
            Log.Info($"Logout failed. Reason: {e.Message}");
        }
        Log.Debug("Cleaning up controller API.");
        _controllerApi.CleanUp();
    }

    public void ResetRetryTimer()
    {
        Log.Info("Network should be back up. Let's reset the controller retry timer.");
        // Returns the timer to its default, the same call ProcessAsync makes after a pass that
        // completes.
        _controllerRetryTimer.ResetToDefault();
    }

    public async Task ProcessAsync(Time currentTime)
    {
        if (!_controllerRetryTimer.IsDue(currentTime))
        {
            return;
        }

        try
        {
            // The timer is started before the attempt, so any exception caught below skips
            // ResetToDefault and the next attempt waits on the started timer.
            _controllerRetryTimer.Start(currentTime);
            await InternalProcessAsync(currentTime);
            _controllerRetryTimer.ResetToDefault();
        }
        catch (CertificateInvalidException e) when (e.InvalidCa)
        {
            // Alternates CA choice: a first CA rejection with NoUpdate switches to NextCaCert; a
            // rejection while already on NextCaCert switches back to NoUpdate, so retries swing
            // between the old and next CA.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {e.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                return;
            }
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {e.Message}");
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
        }
        catch (HttpNotAcceptableException e)
        { 
            // Not swallowed: an incompatible API version propagates to the caller instead of being
            // retried.
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOErrorMessageException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
        }
        catch (HttpInternalServerException e)
        {
            // Caught before the general HttpException so an HTTP 500 gets its own log message.
            Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");            
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
        }
        catch (System.IO.IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");  
        }
    }

    private void InitializeProviderHandler()
    {
        if (_providerHandler == null)
        {
            // Created lazily on first need and kept afterwards; later calls reuse the same
            // handler.
            _providerHandler = _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
        }
    }

    private void UpdateOrRenewClaimsToken()
    {
        // When the identity provider needs a UI action, renewal goes through the user instead of a
        // direct claims token update.
        _tokenUpdateStatus = _identityProvider.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
    {
        Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
        // Set first so TokenRenewalOngoingOrWaitingForMfa is true and the VPN certificate update
        // stays blocked while the user answers.
        _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
        await _userActionLifeCycleLogic.TokenRenewalResultAsync(null).ConfigureAwait(false);
        // A null contract still works: OtpMessage becomes null. The callbacks hand a new token to
        // HandleNewClaimsTokenAsync, fall back to UpdateClaimsToken on expiry, log out with an
        // internal-error message, or raise the failover event.
        await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(onBoardingRestErrorContract?.OtpMessage,
            HandleNewClaimsTokenAsync, HandleAuthenticationForMfaExpired, () =>
            {
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError));
            }, async () =>
            {
                await AsyncEvent.InvokeAsync(OnCollectiveFailoverTriggeredAsync).ConfigureAwait(false);
            }));
    }

    private void HandleAuthenticationForMfaExpired()
    {
        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleNewClaimsTokenAsync(PostAuthenticationResponse authResponse)
    {
        if (authResponse.PasswordWarning == null)
        {
            // No warning in the response clears any pending password-expiration prompt left from
            // an earlier login.
            await _userActionLifeCycleLogic.RemoveRequestsAsync(typeof(PasswordExpirationAction)).ConfigureAwait(false);
        }
        else
        {
            await _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).ConfigureAwait(false);
        }
        
        // With a fresh claims token the next step is the entitlement update, and the next-CA check
        // is re-enabled.
        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        _checkNextCaCertificate = true;
    }

    private bool ShouldInitialize()
    {
        // Initialization waits until a CA certificate is available.
        return !_controllerApi.IsInitialized && _certificateProvider.CaCertificate != null;
    }

    private bool ShouldRefreshClaimsToken()
    {
        return _controllerApi.IsInitialized && _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
    }

    private bool ShouldUpdateClaimsToken()
    {
        return _controllerApi.IsInitialized && _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
    }

    private bool ShouldUpdateEntitlementToken()
    {
        return _controllerApi.IsInitialized && 
               _tokenProvider.ClaimsTokenValidity == TokenValidity.Valid &&
               _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
    }

    private bool TokenRenewalOngoingOrWaitingForMfa()
    {
        return _tokenUpdateStatus == TokenUpdateStatus.TokenRenewalOngoing || _tokenUpdateStatus == TokenUpdateStatus.WaitingForMfa;
    }

    private bool ShouldUpdateVpnCertificate()
    {
        if (!_controllerApi.IsInitialized)
        {
            return false;
        }

        // An existing VPN certificate is replaced only when the provider forces VpnCert. For
        // example, certificate present with force VpnCert, a valid claims token and status
        // NoUpdate gives true.
        if (_certificateProvider.VpnCertificate != null && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            return false;
        }
        
        if (_tokenProvider.ClaimsToken == null || _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired)
        {
            return false;
        }
        
        return !TokenRenewalOngoingOrWaitingForMfa();
    }

    private bool ShouldCheckNextCaCertificate()
    {
        if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
        {
            return false;
        }

        // Requires an initialized API and a claims token, then follows the flag.
        return _checkNextCaCertificate;
    }

    private bool ShouldUpdateDeviceClaims(Time time)
    {
        return !_siteStatusProvider.Suspended &&
               _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
               _updateDeviceClaimsRetryTimer.IsDue(time);
    }

    public void ForceDeviceClaimUpdate()
    {
        // Makes the timer part of ShouldUpdateDeviceClaims pass at once; suspension and an expired
        // claims token still block the update.
        _updateDeviceClaimsRetryTimer.State = RetryTimer.TimerState.Due;
    }

    private async Task InitiateTokenRenewalAsync()
    {
        // Marked ongoing before the consumable is queued, so the predicates see renewal in
        // progress; the callback moves to UpdateClaimsToken when renewal finishes.
        _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
        await _userActionLifeCycleLogic.ConsumeAsync(
            new TokenRenewalConsumable(() =>
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
            }));
    }
}
