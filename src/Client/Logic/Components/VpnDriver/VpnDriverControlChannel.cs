/*
 * Gives one site a text message stream over the shared VPN driver control channel. Incoming
 * messages arrive as events on the shared communication object and are kept only when their site
 * id matches this instance's. Kept messages are serialized back to JSON text and queued for
 * ReadMessageAsync. Outgoing text is collected until a newline; each complete line is parsed as
 * JSON and forwarded as a contract tagged with this site id. A lost driver connection, a
 * control-channel error for this site, or Dispose cancels one shared token, after which reads fail
 * with IOException.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;
using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        private readonly string _siteId;

        /// <summary>
        /// Never replaced or reset, so once cancelled every later read on this instance fails.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        // Incoming messages are queued here and read asynchronously.
        private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();

        // Message parts are not guaranteed to end on message boundaries; keep the
        // incomplete tail across calls so JSON objects are not corrupted. The tail is no
        // longer retained once a newline is seen, so it is bounded by one partial message.
        private string _sendBuffer = "";
        /// <summary>
        /// Serializes SendMessageAsync so concurrent callers cannot interleave their parts in
        /// _sendBuffer or reorder the lines they complete.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;
            // Subscribing here means matching messages start queuing at once, before the first
            // read.
            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }

        private void FilterIncomingMessage(string siteId, object message)
        {
            // Every instance subscribed to the same communication object sees every message, so
            // other sites' messages are dropped here.
            if (siteId != _siteId) return;

            var messageString = Serializer.ToJson(message);
            try
            {
                // The channel is unbounded, so the write never waits and messages pile up until
                // read.
                _incomingMessages.Writer.TryWrite(messageString);
            }
            catch (InvalidOperationException)
            {
                // Channel completed (channel disconnected); ignore stray messages.
            }
        }

        private void ConnectionChanged(bool connected)
        {
            // Every instance subscribed to the same communication object gets this event, so one
            // lost connection cancels all of their channels.
            if (!connected)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        private void Disconnect(string? siteId)
        {
            // Errors for other site ids leave this channel open.
            if (siteId != _siteId) return;
            _cancellationTokenSource.Cancel();
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation surfaces as IOException, the same exception type a caller gets once
                // the writer has been completed.
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        public async Task SendMessageAsync(string message)
        {
            await _semaphore.WaitAsync()
                .ConfigureAwait(false);
            try
            {
                _sendBuffer += message;
                // `controlChannel.write()` from the site app expects messages ended by '\n'
                int endOfMessageIndex;
                // For example, sending {"a":1}, a newline and {"b" in one call forwards {"a":1}
                // and leaves {"b" in the buffer until a later call adds the rest and a newline.
                while ((endOfMessageIndex = _sendBuffer.IndexOf('\n')) != -1)
                {
                    var line = _sendBuffer.Substring(0, endOfMessageIndex);
                    _sendBuffer = _sendBuffer.Substring(endOfMessageIndex + 1);
                    // Blank lines, such as two newlines in a row, are skipped without parsing.
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    System.Text.Json.JsonDocument messageDocument;
                    try
                    {
                        messageDocument = System.Text.Json.JsonDocument.Parse(line);
                    }
                    catch (System.Text.Json.JsonException ex)
                    {
                        Log.Error($"'{_siteId}': control-channel SendMessage failed to parse a {line.Length}-byte line as JSON; dropping it. {ex.Message}");
                        continue; // Ignore invalid messages, since the appd could potentially send them
                    }
                    var contract = new VpnDriverControlChannelMessageContract
                    {
                        SiteId = _siteId,
                        Message = messageDocument
                    };
                    // Awaited inside the lock, so lines go out in the order they were completed;
                    // if it throws, this line is already cut from the buffer while later complete
                    // lines stay buffered for the next call.
                    await _vpnDriverCommunication.SendControlChannelMessageAsync(contract)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public void Dispose()
        {
            // Detaching first stops new messages and errors from reaching this instance and lets
            // the shared communication object drop its references to it.
            _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
            _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
            _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
            try
            {
                // Cancelling ends any pending read, and completing the writer makes further writes
                // to the queue fail.
                _cancellationTokenSource.Cancel();
                _incomingMessages.Writer.Complete();
            }
            catch (ThreadAbortException)
            {
            }
        }
    }
}
