/*
 * One pass of the token loop, run by InternalProcessAsync and steered by _tokenUpdateStatus.
 * CheckTokenValidity picks a step only while the status is NoUpdate. The steps then run in a fixed
 * order: refresh or update the claims token, renew entitlements, VPN certificate, next CA check
 * and migration, device claims, log upload. A successful refresh sets UpdateEntitlement, so
 * entitlements are renewed in the same pass. The pass stops early when a preferred profile takes
 * over the refresh, or when no entitlement token is granted.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The token pass: keeps the claims token, the entitlement tokens, the client certificate and the
/// next CA of a signed-in session current.
/// </summary>
public partial class ControllerLogic
{
    /// <summary>
    /// A token is renewed this long before it expires.
    /// </summary>
    private static readonly TimeSpan RenewalMargin = TimeSpan.FromSeconds(30);

    private async Task InternalProcessAsync(Time currentTime)
    {
        InitializeProviderHandler();

        if (ShouldInitialize())
        {
            await _controllerApi.InitializeAsync(_controllerUrl, _certificateProvider.CaCertificate!).ConfigureAwait(false);
        }

        // May set a new step, which the blocks below then act on within this same pass.
        CheckTokenValidity();
        // When the callback returns true the pass ends before any token request, and the status
        // stays RefreshClaimsToken for the next pass.
        if (_tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken && OnRefreshSelectedProfile?.Invoke() == true)
        {
            Log.Info("The claims token is due on a fallback profile, so the group's preferred profile is tried first.");
            return;
        }

        if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            await InitiateTokenRenewalAsync().ConfigureAwait(false);
        }

        if (ShouldRefreshClaimsToken())
        {
            var claimsToken = await _controllerApi.RefreshClaimsTokenAsync().ConfigureAwait(false);
            // A refresh that yields no token falls back to a full sign-in or renewal instead of
            // keeping the old token.
            if (claimsToken == null)
            {
                UpdateOrRenewClaimsToken();
            }
            else
            {
                Log.Info("Claims token refreshed.");
                _tokenProvider.ClaimsToken = claimsToken;
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
                // Moves straight on to the entitlement step, since entitlements depend on the new
                // claims token.
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
        }

        if (ShouldUpdateClaimsToken())
        {
            await UpdateClaimsTokenAsync().ConfigureAwait(false);
        }

        if (ShouldUpdateEntitlementToken())
        {
            var authorizationData = await _controllerApi.UpdateEntitlementTokensAsync().ConfigureAwait(false);
            // Requires non-null data with at least one token; null or an empty list signs out and
            // skips the VPN certificate and every later step.
            if (authorizationData is { Tokens.Count: > 0 })
            {
                _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            }
            else
            {
                Log.Warn("No entitlement token was granted any more. Signing out.");
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                return;
            }
        }

        if (ShouldUpdateVpnCertificate())
        {
            await _controllerApi.UpdateVpnCertificateAsync().ConfigureAwait(false);
        }

        if (ShouldCheckNextCaCertificate())
        {
            await _certificateProvider.RetrieveNextCaCertificateAsync(_controllerUrl, _controllerApi).ConfigureAwait(false);
            // Cleared only after the retrieval returns, so a retrieval that throws is tried again
            // on the next pass.
            _checkNextCaCertificate = false;
        }

        // The && means MigrateNextCaCertificateAsync is not called at all unless the forced update
        // names the next CA.
        if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert &&
            await _controllerApi.MigrateNextCaCertificateAsync().ConfigureAwait(false))
        {
            Log.Info("The controller's next CA is in use.");
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            // The retry timer starts before the call, so it runs even when the update throws.
            _updateDeviceClaimsRetryTimer.Start(currentTime);
            await _controllerApi.StartScheduledDeviceClaimUpdateAsync().ConfigureAwait(false);
        }

        // A log package a gateway asked for goes to the controller once.
        if (_tokenProvider.SendLogs is { FilePath: not null } sendLogs)
        {
            // Cleared before the upload, so a failing upload is not sent again on later passes.
            _tokenProvider.SendLogs = null;
            await _controllerApi.UploadLogsAsync(sendLogs.Id, sendLogs.Hostname, sendLogs.FilePath).ConfigureAwait(false);
            Log.Info($"Log package '{sendLogs.Id}' asked for by '{sendLogs.DebugName}' uploaded.");
        }
    }

    /// <summary>
    /// Chooses the next token step from what the tokens say of themselves, while no step is on.
    /// </summary>
    private void CheckTokenValidity()
    {
        // A step already under way is left to finish; no new step is chosen until the status is
        // back to NoUpdate.
        if (_tokenUpdateStatus != TokenUpdateStatus.NoUpdate)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Null without a claims token; the lifted comparisons below are then false, so a missing
        // token is handled only by the null check.
        var claimsTokenExpires = _tokenProvider.ClaimsToken?.Info.ExpirationTime;
        if (claimsTokenExpires <= now)
        {
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
        }

        if (_tokenProvider.ClaimsToken == null || _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired)
        {
            UpdateOrRenewClaimsToken();
        }
        else if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expiring || claimsTokenExpires - now < RenewalMargin)
        {
            _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
        }
        else if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid ||
                 _tokenProvider.AuthorizationData?.Tokens.Any(token => token.TokenInfo.ExpirationTime - DateTime.Now < RenewalMargin) == true)
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
    }

    /// <summary>
    /// Signs in again with the provider. A second factor asked for goes to the user; refused
    /// credentials sign the session out.
    /// </summary>
    private async Task UpdateClaimsTokenAsync()
    {
        try
        {
            var response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider).ConfigureAwait(false);
            await HandleNewClaimsTokenAsync(response).ConfigureAwait(false);
        }
        catch (HttpPreconditionFailedException e)
        {
            // A 412 carries the on-boarding body, which decides whether a one-time password is
            // asked of the user.
            await HandleLoginMfaAsync(e.Body.ToObject<OnBoardingRestErrorContract>()!).ConfigureAwait(false);
        }
        catch (HttpUnauthorizedException)
        {
            // Only a 401 signs out with the invalid-password message; any other exception leaves
            // this method to the caller.
            Log.Warn($"The controller '{_controllerUrl}' refused the sign-in. Signing out.");
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InvalidPassword));
        }
    }
}
