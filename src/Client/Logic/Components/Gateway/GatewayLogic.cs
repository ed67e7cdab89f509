/*
 * Runs one gateway's control channel from a periodic Process call. When the reconnect timer is
 * due, it creates a channel through the factory if none exists or the old one dropped. It then
 * logs in with the claims, device claims and site entitlement tokens, and afterwards sends token
 * updates and unreachable-site lists. Token events only set flags (_tokenAction,
 * _hasIncomingTokenDuringRequest, _waitingClaimsTokenUpdate), and the next pass turns them into
 * requests. Each request handler is begun once, kept in a field and polled on later passes until
 * its result is collected. Process maps thrown failures to timer changes, token refreshes and
 * IsConnected, and Dispose releases the channel and unsubscribes the events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Shared.Base.Exceptions;
using Shared.Base.Threading;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic
    {
        /// <summary>
        /// The step ProcessApis still owes the server: a full login, a token update on an already
        /// logged-in session, or neither.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }
        
        
        /// <summary>
        /// Replaced when a dropped channel is recreated, and set to null by DisposeControlChannel
        /// under _controlChannelDisposeLock.
        /// </summary>
        private IControlChannelClient? _controlChannelClient;
        /// <summary>
        /// An in-flight request is kept here between Process passes so it is polled, not begun
        /// again, until its result is collected.
        /// </summary>
        private IControlChannelRequestHandler? _loginRequestHandler;
        private IControlChannelRequestHandler? _updateTokensRequestHandler;

        /// <summary>
        /// Starts at Login because a new channel needs a login before anything else is sent.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;
        /// <summary>
        /// Set after a claims token refresh was requested. It blocks login until
        /// HandleClaimsTokenUpdated clears it, so the old token is not sent again.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;

        /// <summary>
        /// Cleared just before a login or update request is begun. If it is true afterwards, a
        /// token arrived while that request was in flight and must be sent in a further update.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;
        /// <summary>
        /// Lets a second ClaimsTokenInvalidException in a row pause the timer instead of refreshing
        /// again. Process clears it whenever ProcessInternal returns without throwing.
        /// </summary>
        private bool _invalidClaimsTokenDetected;
        private readonly object _controlChannelDisposeLock = new object();
        /// <summary>
        /// Only the latest list is kept. Null means nothing to send, while an empty list is still
        /// sent, and sent at once.
        /// </summary>
        private IEnumerable<SiteIdentifier>? _pendingUnreachableSites;

        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly RetryTimer _reconnectRetryTimer;
        private readonly RetryTimer _unreachableSiteTimer;
        private readonly string _siteId;
        private readonly string _debugName;

        public bool IsConnected { get; private set; }
        
        /// <summary>
        /// True while disconnected, while a login or update is owed, or while an unreachable-site
        /// list waits to be sent.
        /// </summary>
        public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing || _pendingUnreachableSites != null;
        public string GatewayName { get; }

        public GatewayLogic(string siteId, string gatewayName, string debugName, IControlChannelFactory controlChannelFactory, 
            ITokenProvider tokenProvider,
            IDeviceClaimsTokenConsumer deviceTokenConsumer,
            RetryTimer increasingRetryTimer, RetryTimer unreachableSiteTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _reconnectRetryTimer = increasingRetryTimer;
            _unreachableSiteTimer = unreachableSiteTimer;
            // These subscriptions route token changes into NewTokenArrived. CleanUp removes them
            // again.
            _tokenProvider.OnClaimsTokenUpdated+=HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated+= HandleDeviceClaimsTokenUpdated;
        }

        private void ChangeTimeoutState(RetryTimer.TimerState state)
        {
            _reconnectRetryTimer.State = state;
        }

        /// <summary>
        /// Does not close the channel: it only schedules a fresh login on the current channel for
        /// the next due Process pass.
        /// </summary>
        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        public void NotifySitesUnreachableUpdated(IEnumerable<SiteIdentifier> unreachableSites)
        {
            _pendingUnreachableSites = unreachableSites;
            
            if (_unreachableSiteTimer.State == RetryTimer.TimerState.Running)
            {
                // A newer list arriving while the timer runs extends its interval by 3 through
                // ExtendInterval, postponing the send of the list that replaces the earlier one.
                _unreachableSiteTimer.ExtendInterval(3);
            }
        }

        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            // Drops any in-flight update request so its result is never collected, and the next
            // update is built from the newest tokens.
            _updateTokensRequestHandler = null;
            
            // A pending login already carries the newest tokens, and the flag set above turns it
            // into an update afterwards if needed.
            if (_tokenAction != TokenActions.Login)
            {
               _tokenAction=TokenActions.Update; 
            }
        }
        
        private void HandleClaimsTokenUpdated(AuthenticationData? authenticationData)
        {
            if (authenticationData == null)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken?.Info.TokenId}] supplied. Will send it."));
            NewTokenArrived();
            // The refreshed claims token has arrived, so a login blocked by a requested refresh
            // may proceed.
            _waitingClaimsTokenUpdate = false;
        }
        
        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData? authorizationData)
        {
            // An expired entitlement token is not sent. ProcessInternal fails every pass until a
            // valid one arrives.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return Task.CompletedTask;
            }
            
            Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));
            NewTokenArrived();
            return Task.CompletedTask;
        }

        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken? deviceClaimsToken)
        {
            // Device claims are sent only once the entitlement tokens are Valid or Expiring, so no
            // update is queued before a usable login is possible.
            if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity is not (TokenValidity.Valid or TokenValidity.Expiring))
            {
                Log.Debug(_debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet."));
                return;
            }
            
            Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));
            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }
        
        private void CleanUp()
        {
            DisposeControlChannel();
            
            // Unsubscribing stops token events from setting flags on a disposed instance.
            _tokenProvider.OnClaimsTokenUpdated-=HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated-=HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;

            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }
        
        
        private void DisposeControlChannel()
        {
            // The lock keeps concurrent disposals from disposing the same client twice.
            lock (_controlChannelDisposeLock)
            {
                // Handlers are cleared even when no client exists, so no old request survives into
                // a new channel.
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;

                if (_controlChannelClient == null)
                {
                    return;
                }

                Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));
                // The factory is cleaned up before the client it created is disposed.
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        public void Process(Time currentTime)
        {
            // Between due times the whole pass is skipped, so request polling happens at the
            // timer's pace.
            if (!_reconnectRetryTimer.IsDue(currentTime))
            {
                return;
            }

            try
            {
                // Started before the work, so a pass that throws or fails waits for the next due
                // time instead of retrying on every call.
                _reconnectRetryTimer.Start(currentTime);
                var processResult = ProcessInternal(currentTime);
                // Any pass that returns normally ends a run of invalid claims tokens.
                _invalidClaimsTokenDetected = false;

                // Failed leaves the timer as started, without ResetToDefault, and marks the
                // gateway disconnected.
                if (processResult == ProcessResult.Failed)
                {
                    IsConnected = false;
                    return;
                }

                _reconnectRetryTimer.ResetToDefault();
                
                // Continue and Aborted reset the timer but leave IsConnected unchanged. Success
                // sets it only when the channel really is connected, because ProcessApis also
                // returns Success for a channel still connecting.
                if (processResult == ProcessResult.Success)
                {
                    if (_controlChannelClient?.Connection == Connection.Connected)
                    {
                        IsConnected = true;
                    }
                }
            }
            catch (ClaimsTokenInvalidException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {e.Message}."));

                // Second failure in a row: the refresh did not help, so the timer is paused.
                if (_invalidClaimsTokenDetected)
                {
                    ChangeTimeoutState(RetryTimer.TimerState.Paused);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;
                    Log.Warn(_debugName.CreateCallerLog("Will try to refresh claims token once."));

                    // Login is rescheduled and blocked until the new token arrives, but only when
                    // the provider accepted the refresh.
                    if (_tokenProvider.RefreshClaimsToken(e.TokenId))
                    {
                        _tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }

                IsConnected = false;
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {e.Message}. Will try to refresh."));
                // The token was rejected but not broken, so the usual retry pace is kept while a
                // new token is requested.
                _reconnectRetryTimer.ResetToDefault();

                if (_tokenProvider.UpdateTokenId(e.TokenId, 0))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }

                IsConnected = false;
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{e.Message}."));
                _reconnectRetryTimer.ResetToDefault();
                // No token action is set here. The renewed token arrives through
                // HandleEntitlementTokensUpdatedAsync, which queues the update.
                _tokenProvider.UpdateTokenId(e.TokenId, 0);
                IsConnected = false;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{e.Message}'."));
                // An API mismatch will not go away by retrying, so the timer is paused.
                ChangeTimeoutState(RetryTimer.TimerState.Paused);
                IsConnected = false;
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(_debugName.CreateCallerLog("Session not found."));
                _reconnectRetryTimer.ResetToDefault();
                // The server lost the session, so a full login is needed on the next pass without
                // waiting for a token refresh.
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
                IsConnected = false;
            }
            catch (IOException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{e.Message}'."));
                // Transport errors only mark the gateway disconnected. The started timer spaces
                // out the next attempt, and a dropped channel is recreated by ProcessInternal.
                IsConnected = false;
            }
            catch (Exception e) when 
                (e is InvalidDeviceClaimsException or OperationFailedException)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{e.Message}'."));
                IsConnected = false;
            }
        }
        
        private ProcessResult ProcessInternal(Time currentTime)
        {
            // No channel work is done with an expired claims or entitlement token. Process then
            // treats the pass as Failed.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
                _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }
            
            if (_controlChannelClient?.Connection == Connection.Disconnected)
            {
                Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
                // A dropped channel is disposed here and replaced by a new one later in this same
                // pass.
                DisposeControlChannel();
            }

            if (_controlChannelClient != null)
            {
                return ProcessApis(currentTime);
            }

            Log.Info(_debugName.CreateCallerLog("Creating a new connection."));
            
            try
            {
                // The factory receives this instance.
                _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
            }
            catch (IOException e)
            {
                Log.Error(_debugName.CreateCallerLog("Connection problem with reason: " + e.Message + "."));
                // A failed creation leaves _controlChannelClient null, so the next due pass tries
                // to create it again.
                return ProcessResult.Failed;
            }
            
            // A new channel starts with no requests in flight and must log in first.
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;
            _tokenAction = TokenActions.Login;

            return ProcessApis(currentTime);
        }

        [SuppressMessage("JetBrains.ReSharper.Gcop", "S2589", Justification = "_controlChannelClient is concurrently updated.")]
        private ProcessResult ProcessApis(Time currentTime)
        {
            // The field is read once so that the checks and calls below all use the same client,
            // even if DisposeControlChannel clears the field meanwhile.
            var controlChannelClient = _controlChannelClient;

            // A channel still connecting is not an error. Returning Success keeps the retry timer
            // at its default while the connection settles.
            if (controlChannelClient == null || controlChannelClient.Connection != Connection.Connected)
            {
                return ProcessResult.Success;
            }

            if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                // Aborted means an expired entitlement token. Login stays set, and the renewed
                // token lets a later pass log in.
                var loginResult = HandleLoginRequest(controlChannelClient);

                if (loginResult == ProcessResult.Failed)
                {
                    Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                }
                
                if (loginResult != ProcessResult.Success)
                {
                    return loginResult;
                }

                Log.Info(_debugName.CreateCallerLog("Successfully logged in."));

                // Tokens that arrived during the login were not part of it, so they must follow in
                // an update request in this same pass.
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return loginResult;
                }
                
                _tokenAction = TokenActions.Update;
            }

            if (_tokenAction == TokenActions.Update)
            {
                var updateTokensResult = HandleUpdateTokensRequest(controlChannelClient);

                // Aborted means there was nothing to send, so it falls through to clear the action
                // like a finished update.
                if (updateTokensResult != ProcessResult.Aborted)
                {
                    if (updateTokensResult == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                    }

                    if (updateTokensResult != ProcessResult.Success)
                    {
                        return updateTokensResult;
                    }

                    Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));

                    // Another token arrived while this update was in flight. The action stays
                    // Update, so the next pass sends a new request.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return ProcessResult.Continue;
                    }
                }

                _tokenAction = TokenActions.Nothing;
            }

            // Unreachable sites are only sent once login and token updates are finished.
            if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
            {
                if (_pendingUnreachableSites.Any())
                {
                    // The first non-empty list only starts the timer. The send waits until it is
                    // due, so quick successive lists collapse into one send.
                    if (_unreachableSiteTimer.State == RetryTimer.TimerState.Paused)
                    {
                        _unreachableSiteTimer.Start(currentTime);
                        return ProcessResult.Success;
                    }

                    if (!_unreachableSiteTimer.IsDue(currentTime))
                    {
                        return ProcessResult.Success;
                    }
                }

                // The list is copied before it is logged and sent.
                var unreachableSites = _pendingUnreachableSites.ToList();
                Log.Debug(_debugName.CreateCallerLog($"Sending unreachable sites {unreachableSites.Select(s=>s.Name).ToQuotedArrayString()}."));
                controlChannelClient.BeginSendUnreachableSites(unreachableSites);
                _pendingUnreachableSites = null;
                _unreachableSiteTimer.ResetToDefault();
            }

            return ProcessResult.Success;
        }


        
        
        private ProcessResult HandleLoginRequest([JetBrains.Annotations.NotNull] IControlChannelClient controlChannelClient)
        {
            var tokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
            
            // A null TokenInfo makes this comparison false, so only a token whose expiration time
            // is known and past triggers a renewal.
            if (tokenInfo?.ExpirationTime < DateTime.Now)
            {// Safeguard in case entitlement token update callback is not getting triggered.
                Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.ResetToDefault();
                // Asks the provider to renew this token. Aborted leaves Login set, and the renewed
                // token lets a later pass log in.
                _tokenProvider.UpdateTokenId(tokenInfo.Value.TokenId, 0);
                
                return ProcessResult.Aborted;
            }
            
            if (_loginRequestHandler == null)
            {
                _loginRequestHandler = CreateLoginRequest(controlChannelClient);
            }

            if (_loginRequestHandler == null)
            {
                return ProcessResult.Success;
            }

            // Still waiting for the server. The handler stays in the field and is polled on the
            // next due pass.
            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            // The field is cleared before GetResult, so a request whose result throws is not
            // polled again, and a later login begins a fresh one.
            var loginRequestHandler = _loginRequestHandler;
            _loginRequestHandler = null;
            
            if (!loginRequestHandler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }


        
        private IControlChannelRequestHandler? CreateLoginRequest(IControlChannelClient controlChannelClient)
        {
            var claimsToken = _tokenProvider.ClaimsToken;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;

            // Login needs all three tokens. A missing one yields no request, and
            // HandleLoginRequest then returns Success without logging in.
            if (deviceClaimsToken == null)
            {
                Log.Warn("Device claims token is null.");
                return null;
            }
            
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

            if (entitlementToken == null)
            {
                Log.Warn("Entitlement token is null.");
                return null;
            }

            if (claimsToken == null /* Might have logged out already. */)
            {
                _loginRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Logging in."));
            // Reset right before the request starts, so only tokens arriving from now on count as
            // newer than those sent.
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
        }
        
        private ProcessResult HandleUpdateTokensRequest([JetBrains.Annotations.NotNull] IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler == null)
            {
                _updateTokensRequestHandler = CreateTokenUpdateRequest(controlChannelClient);
            }

            // Aborted tells ProcessApis there is nothing to update, so the Update action is
            // cleared.
            if (_updateTokensRequestHandler == null)
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            // Cleared before reading the result, as in HandleLoginRequest, so a finished request
            // is never collected twice.
            var updateTokensRequestHandler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;
            
            if (!updateTokensRequestHandler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }


        private IControlChannelRequestHandler? CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
        {
            // Expired claims and entitlement tokens are sent as null. The device claims token is
            // sent whenever present.
            var claimsToken = _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired ? _tokenProvider.ClaimsToken : null;
            var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            var entitlementToken = _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired ? _tokenProvider.GetEntitlementToken(_siteId) : null;

            // With nothing to send no request is begun, and HandleUpdateTokensRequest reports
            // Aborted.
            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Updating tokens."));
            _hasIncomingTokenDuringRequest = false;
            return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
        }
    }
}
