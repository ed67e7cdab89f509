/*
 * Bridges the client to the VPN driver over a JSON-RPC link. Outgoing calls go through VpnRpc as
 * notifications or requests. VpnDriverRpcService is given this instance and calls back into the
 * public Handle methods, which log and raise the matching events. Transport failures in every send
 * path go through HandleDisconnect, which raises a Disconnected status and clears the multi-user
 * mapping, and are then rethrown as IOException. The multi-user shim is probed once in the
 * constructor; after that, deploy adds a mapping for the site's allocated IPv4 address, and
 * undeploy, close or disconnect remove it. ConnectAsync opens the link, reports Connected, then
 * sends a hello.
 */
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    ///     A vpn driver communication.
    /// </summary>
    public class VpnDriverCommunication
    {
        /// <summary>
        /// Set only in the constructor, and only when the shim reports OK. It gates every
        /// multi-user mapping call, so those calls do nothing otherwise.
        /// </summary>
        private readonly bool _isMultiClient;
        /// <summary>
        /// Carries calls in both directions; its OnDisconnected event is wired to HandleDisconnect
        /// in the constructor.
        /// </summary>
        private readonly VpnRpc _rpc;

        public event ErrorDelegate? OnError;
        public event SiteStatusChangedDelegate? OnSiteStatusChanged;
        public event CommunicationStatusChangedDelegate? OnStatusChanged;
        public event ControlChannelMessageReceivedDelegate? OnSendToMessageReceived;
        public event ControlChannelErrorReceivedDelegate? OnSendToErrorReceived;
        public delegate void PauseOrResumeDelegate(bool pause);
        public event PauseOrResumeDelegate? OnPauseOrResumeReceived;
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatusReceived;

        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            // The service gets this instance so incoming driver calls can reach the Handle methods
            // below; it is built first because VpnRpc takes it as a constructor argument.
            var rpcService = new VpnDriverRpcService(this);
            _rpc = new VpnRpc(rpcService, vpnDriverCommunicationFactory);
            _rpc.OnDisconnected += HandleDisconnect;

            // Probed once per instance: OK turns multi-user mapping on, NO_DLL leaves it off
            // without logging, and any other result leaves it off but logs a warning with the
            // code.
            var mumResult = SslWrapper.shim_mum_enable();
            switch (mumResult)
            {
                case SslWrapper.ShimMumResult.OK:
                    _isMultiClient = true;
                    Log.Info("Multi-user mode enabled");
                    break;
                case SslWrapper.ShimMumResult.NO_DLL:
                    break;
                default:
                    Log.Warn($"Multi-user install found, but filter failed to load, error={mumResult}");
                    break;
            }
        }

        /// <summary>
        ///     Handle pause or resume notification
        /// </summary>
        public void HandlePauseResume(bool pause)
        {
            var str = pause ? "Pause" : "Resume";
            Log.Info($"'{str}' received from the driver.");
            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleNetworkIdleStatus(uint secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        /// <summary>
        ///     Connects to driver
        /// </summary>
        /// <exception cref="IOException"></exception>
        public async Task ConnectAsync()
        {
            // If opening the link throws, no Connected status is raised and no hello is sent.
            await _rpc.ConnectAsync()
                .ConfigureAwait(false);

            SetStatus(VpnDriverCommunicationStatus.Connected);
            // HandleHelloAsync swallows IOException, so a failed hello only logs a warning and
            // ConnectAsync still completes.
            await HandleHelloAsync()
                .ConfigureAwait(false);
        }

        private void MumRemoveMapping()
        {
            if (_isMultiClient)
            {
                Log.Info("Removing multi-user mapping");
                SslWrapper.shim_mum_remove_mapping();
            }
        }

        private void MumAddMapping(string? ip)
        {
            // A null address skips the mapping even in multi-user mode.
            if (_isMultiClient && ip != null)
            {
                Log.Info($"Adding multi-user mapping for {ip}");
                SslWrapper.shim_mum_add_mapping(ip);
            }
        }

        /// <summary>
        ///     Expected to be called when connection is not used anymore.
        /// </summary>
        public async Task CloseAsync()
        {
            // HandleDisconnect raises Disconnected and removes the mapping before the link closes;
            // the removal runs again after the close, so in multi-user mode the shim is asked
            // twice.
            HandleDisconnect();
            await _rpc.CloseAsync()
                .ConfigureAwait(false);

            MumRemoveMapping();
        }


        /// <summary>
        ///     Deploys a site
        /// </summary>
        /// <param name="siteConfig">the site config to deploy</param>
        /// <exception cref="IOException"></exception>
        /// <exception cref="RpcException"></exception>
        public async Task DeployAsync(SiteConfig siteConfig)
        {
            Log.Trace("deploy");

            // The mapping is added only after the request returns; a remote error or lost
            // connection throws first, so a failed deploy adds no mapping.
            await SendRequestAsync("deploy", siteConfig)
                .ConfigureAwait(false);

            // Only the first site's address is mapped; siteConfig.Sites needs at least one entry,
            // or the index throws after the deploy has already been sent.
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        /// <summary>
        ///     Undeploys a site
        /// </summary>
        /// <exception cref="IOException"></exception>
        public async Task UnDeployAsync()
        {
            Log.Trace("undeploy");
            // A notification gets no reply, so the mapping is removed as soon as the message is
            // written, without waiting on the driver.
            await SendNotificationAsync("undeploy")
                .ConfigureAwait(false);

            MumRemoveMapping();
        }

        /// <summary>
        ///     Disconnects
        /// </summary>
        /// <exception cref="IOException"></exception>
        public async Task DisconnectAsync(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            await SendNotificationAsync("disconnect", disconnectedGateway)
                .ConfigureAwait(false);
        }

        /// <summary>
        ///     Sets log level
        /// </summary>
        /// <exception cref="Exception"></exception>
        /// <exception cref="IOException"></exception>
        /// <exception cref="RpcException"></exception>
        public async Task SetLogLevelAsync(LogLevel logLevel)
        {
            Log.Trace("setloglevel");
            var level = logLevel.ToString();
            // Any nonzero integer reply is turned into OperationFailedException.
            var response = await SendRequestAsync<int>("setloglevel", level)
                .ConfigureAwait(false);
            if (response != 0)
            {
                throw new OperationFailedException("Couldn't set loglevel");
            }
        }

        /// <summary>
        ///     Requests the driver to log extra information
        /// </summary>
        public async Task LogExtraInfoAsync()
        {
            Log.Trace("log-extra-info");
            try
            {
                // A one-second timeout bounds the wait; every failure is logged and swallowed,
                // though the disconnect handling inside SendRequestAsync still runs first on a
                // lost link.
                await SendRequestAsync("log-extra-info", null, timeoutMilliseconds: 1000)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                Log.Warn("Failed to request logging of extra information.");
            }
        }

        /// <summary>
        /// Reached from every transport failure path, from CloseAsync and from the link's
        /// OnDisconnected event, so listeners may see Disconnected more than once for one loss.
        /// </summary>
        private void HandleDisconnect()
        {
            SetStatus(VpnDriverCommunicationStatus.Disconnected);

            MumRemoveMapping();
        }

        private void SetStatus(VpnDriverCommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        private async Task SendNotificationAsync(string method, object? parameter = null)
        {
            try
            {
                await _rpc.NotificationAsync(method, parameter)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is TaskCanceledException || ex is OperationCanceledException || ex is ConnectionLostException)
            {
                // Only I/O, cancellation and lost-connection failures count as a disconnect and
                // are rethrown as IOException with the same message; other exceptions pass through
                // unchanged.
                HandleDisconnect();
                throw new IOException(ex.Message);
            }
        }

        private async Task SendRequestAsync(string method, object? parameters, int? timeoutMilliseconds = null)
        {
            try
            {
                await _rpc.RequestAsync(method, parameters, timeoutMilliseconds)
                    .ConfigureAwait(false);
            }
            catch (RemoteInvocationException ex)
            {
                // A driver-side error reaches OnError first, then the caller as RpcException with
                // the same code and message, so both a listener and the caller see it.
                HandleError((VpnErrorCode) ex.ErrorCode, ex.Message);
                throw new RpcException(new RpcError { Code = ex.ErrorCode, Message = ex.Message });
            }
            catch (Exception ex) when (ex is IOException || ex is TaskCanceledException || ex is OperationCanceledException || ex is ConnectionLostException)
            {
                // Unlike the notification and typed request paths, this path also closes the link
                // before reporting the disconnect.
                await _rpc.CloseAsync()
                    .ConfigureAwait(false);

                HandleDisconnect();
                throw new IOException(ex.Message);
            }
        }

        /// <summary>
        /// Arguments travel as a positional array; SetLogLevelAsync passes a single string, so it
        /// goes as a one-element array.
        /// </summary>
        private async Task<T> SendRequestAsync<T>(string method, params object[] parameters)
        {
            try
            {
                return await _rpc.RequestAsync<T>(method, parameters)
                    .ConfigureAwait(false);
            }
            catch (RemoteInvocationException ex)
            {
                // Here the error only reaches OnError; the caller gets default(T), for example 0
                // for int, instead of an exception.
                HandleError((VpnErrorCode) ex.ErrorCode, ex.Message);
                return default!;
            }
            catch (Exception ex)
                when (ex is IOException || ex is TaskCanceledException || ex is OperationCanceledException || ex is ConnectionLostException)
            {
                HandleDisconnect();
                throw new IOException(ex.Message);
            }
        }

        #region Handlers

        public void HandleOnLogDelegate(string logMessage)
        {
            Log.Debug($"Log:{logMessage}");
        }

        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        /// <summary>
        ///     Notifies about status being changed
        /// </summary>
        /// <param name="sites">state of sites</param>
        /// <param name="ip4">ipv4 address</param>
        /// <param name="ip6">ipv6 address</param>
        public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
        {
            // The guard keeps the JSON serialization from running when debug logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"OnStatus: '{Serializer.ToJson(sites)}'");
            }

            // The raw dictionary is wrapped in the Sites type before listeners see it; ip4 and ip6
            // pass through unchanged.
            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        public async Task SendToMessageAsync(VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled)
            {
                Log.Trace($"'{Serializer.ToJson(contract)}'");
            }

            // The trace above logs the caller's Id; it is then overwritten in place with a fixed
            // value before sending.
            contract.Id = "staticid";
            await SendNotificationAsync("send-to", contract)
                .ConfigureAwait(false);
        }

        public void HandleOnSendToMessage(string id, string? siteId, object? message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"'{id ?? "null"}', '{siteId ?? "null"}', '{(message == null ? "null" : Serializer.ToJson(message))}'");
            }

            // The id is only logged; listeners get just the site id and the message, either of
            // which may be null.
            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        public void HandleOnSendToError(string id, string? siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");
            OnSendToErrorReceived?.Invoke(siteId);
        }

        /// <summary>
        ///     Sends "hello" to driver
        /// </summary>
        public async Task HandleHelloAsync()
        {
            try
            {
                // Goes through SendNotificationAsync, so a failure still triggers HandleDisconnect
                // before the warning is logged.
                await SendNotificationAsync("hello")
                    .ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                Log.Warn($"Unable to send notification '{ex.Message}'");
            }
        }

        #endregion

        #region EventEmitters

        private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }

        private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
        {
            OnStatusChanged?.Invoke(status);
        }

        #endregion
    }
}
