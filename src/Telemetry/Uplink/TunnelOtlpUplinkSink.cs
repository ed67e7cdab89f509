/*
 * Encodes exported activity batches as OTLP/JSON and queues the payloads in memory. When the queue
 * is full, the oldest payload moves to a TelemetrySpool. A timer and each new batch start
 * FlushNowAsync, and a semaphore lets only one flush run at a time. A flush first tries the
 * collector that worked last time, then the other current targets in order. Spool entries are sent
 * before memory entries, oldest first. Each entry is removed only after a successful POST, so
 * failed payloads wait for the next flush. Disposal stops the timer and moves the remaining memory
 * payloads into the spool.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using Shared.Telemetry.Exporters;

namespace Shared.Telemetry.Uplink;

/// <summary>
/// A telemetry sink that encodes exported activities as OTLP/JSON, buffers them in memory (spilling
/// the oldest entries to a spool) and delivers them to one of the currently available collectors.
/// </summary>
public sealed class TunnelOtlpUplinkSink : ITelemetryDataSink, IAsyncDisposable
{
    /// <summary>
    /// The spool is read in pages of this size, and a full page means more entries may remain.
    /// </summary>
    private const int SpoolDrainBatchSize = 100;
    private static readonly TimeSpan DefaultFlushInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// This is the collector that last drained successfully and is tried first on the next flush.
    /// It is cleared when no targets exist or a flush fails unexpectedly.
    /// </summary>
    private OtlpCollectorTarget? _storedTarget;
    private readonly Func<IList<OtlpCollectorTarget>> _getCurrentTargets;
    private readonly TelemetrySpool _spool;
    private readonly HttpClient _httpClient;
    private readonly int _maxInMemoryEntries;
    private readonly Timer _timer;
    /// <summary>
    /// The semaphore has a count of 1 and is taken with a zero wait, so a flush requested while
    /// another runs is dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// This lock guards _buffer, which both the exporting thread and flushes touch.
    /// </summary>
    private readonly Lock _bufferLock = new Lock();
    private readonly Queue<byte[]> _buffer = new Queue<byte[]>();

    public TunnelOtlpUplinkSink(
        Func<IList<OtlpCollectorTarget>> getCurrentTargets,
        TelemetrySpool spool,
        HttpClient httpClient,
        TimeSpan? flushInterval = null,
        int maxInMemoryEntries = 200)
    {
        ArgumentNullException.ThrowIfNull(getCurrentTargets);
        ArgumentNullException.ThrowIfNull(spool);
        ArgumentNullException.ThrowIfNull(httpClient);
        if (maxInMemoryEntries <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxInMemoryEntries), "Must be greater than zero.");
        }

        this._getCurrentTargets = getCurrentTargets;
        this._spool = spool;
        this._httpClient = httpClient;
        this._maxInMemoryEntries = maxInMemoryEntries;

        TimeSpan interval = flushInterval ?? DefaultFlushInterval;
        // The timer fires after one interval and then repeatedly, starting a flush each time
        // without waiting for it to finish.
        this._timer = new Timer(_ => this.TriggerBackgroundFlush(), null, interval, interval);
    }

    public void OnActivitiesExported(IReadOnlyList<Activity> activities)
    {
        // Every exception is caught and logged, so nothing thrown here reaches the caller.
        try
        {
            byte[] payload;
            try
            {
                payload = OtlpJsonEncoder.EncodeTraceExportRequest(activities);
            }
            catch (Exception exc)
            {
                Debug.Log.Warn($"Failed to encode a batch of {activities.Count} exported activities as OTLP; dropping it: {exc.Message}");
                // A batch that fails to encode is lost, and later batches are unaffected.
                return;
            }

            this.BufferForDelivery(payload);
            // The flush starts right away instead of waiting for the timer. If a flush is already
            // running, the payload waits for the next one.
            this.TriggerBackgroundFlush();
        }
        catch (Exception exc)
        {
            Debug.Log.Warn("Unexpected error handling exported activities in TunnelOtlpUplinkSink: " + exc.Message);
        }
    }

    public void OnMetricsExported(IReadOnlyList<MetricSnapshot> metrics)
    {
    }

    public async Task FlushNowAsync()
    {
        // WaitAsync(0) returns false at once when another flush holds the gate.
        if (!await this._flushGate.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            try
            {
                IList<OtlpCollectorTarget> targets = this._getCurrentTargets();
                if (targets.Count == 0)
                {
                    this._storedTarget = null;
                    Debug.Log.Debug("No OTLP collector endpoint is currently available; skipping flush.");
                    return;
                }

                // If the stored target drains completely, the flush is done. If it fails, the
                // flush falls through and tries the others.
                if (await this.TryDrainStoredTargetAsync(targets).ConfigureAwait(false))
                {
                    return;
                }

                OtlpCollectorTarget? lastTarget = this._storedTarget;
                this._storedTarget = null;
                // The target just tried is skipped. For example, with [A, B, C] and stored B
                // failing, A is tried and then C, and the first that drains becomes the stored
                // target.
                foreach (OtlpCollectorTarget target in targets.Where(t => t != lastTarget))
                {
                    if (await this.DrainAsync(target).ConfigureAwait(false))
                    {
                        this._storedTarget = target;
                        return;
                    }
                }

                Debug.Log.Debug($"No reachable OTLP collector endpoint out of {targets.Count} candidate(s); skipping flush.");
            }
            catch (Exception exc)
            {
                this._storedTarget = null;
                Debug.Log.Warn("Unexpected error while flushing the OTLP uplink: " + exc.Message);
            }
        }
        finally
        {
            this._flushGate.Release();
        }
    }

    private async Task<bool> TryDrainStoredTargetAsync(IList<OtlpCollectorTarget> targets)
    {
        if (this._storedTarget is null)
        {
            return false;
        }

        // If the stored target is still listed, it keeps receiving data. Otherwise the flush moves
        // on to the other targets.
        if (targets.Contains(this._storedTarget))
        {
            return await this.DrainAsync(this._storedTarget).ConfigureAwait(false);
        }

        // The host and port are logged only when debug logging is enabled.
        string hostPart = Debug.Log.IsDebugEnabled ? $" {this._storedTarget.Host}:{this._storedTarget.Port}" : "";
        Debug.Log.Info(
            $"Stored OTLP collector{hostPart} is no longer among the {targets.Count} current candidate(s) " +
            "- likely removed or replaced by an entitlement update; rotating.");
        return false;
    }

    private async Task<bool> DrainAsync(OtlpCollectorTarget target)
    {
        try
        {
            // The spool holds older payloads than memory, so it goes first, and memory is sent
            // only once the spool is empty.
            bool drained = await this.DrainSpoolAsync(target).ConfigureAwait(false);
            if (drained)
            {
                drained = await this.DrainMemoryAsync(target).ConfigureAwait(false);
            }

            return drained;
        }
        catch (Exception exc)
        {
            Debug.Log.Warn(Debug.Log.IsDebugEnabled
                ? $"Unexpected error draining the OTLP uplink to {target.Host}:{target.Port}: {exc.Message}"
                : "Unexpected error draining the OTLP uplink: " + exc.Message);
            return false;
        }
    }

    private void BufferForDelivery(byte[] payload)
    {
        byte[]? evicted = null;
        lock (this._bufferLock)
        {
            // With the default limit of 200, the 201st payload evicts the oldest one, which is
            // written to the spool outside the lock.
            if (this._buffer.Count >= this._maxInMemoryEntries)
            {
                evicted = this._buffer.Dequeue();
            }

            this._buffer.Enqueue(payload);
        }

        if (evicted != null)
        {
            this._spool.Enqueue(evicted);
        }
    }

    private void TriggerBackgroundFlush()
    {
        // The task is discarded, and FlushNowAsync logs its own errors instead of throwing.
        _ = this.FlushNowAsync();
    }

    private async Task<bool> DrainSpoolAsync(OtlpCollectorTarget target)
    {
        IReadOnlyList<SpoolEntry> entries;
        do
        {
            // Entries are only peeked. Each one is removed after its own successful send, so a
            // failure keeps it for a later retry.
            entries = this._spool.PeekOldestFirst(SpoolDrainBatchSize);
            if (entries.Count == 0)
            {
                return true;
            }

            foreach (SpoolEntry entry in entries)
            {
                if (!await this.SendAsync(target, entry.Payload).ConfigureAwait(false))
                {
                    return false;
                }

                this._spool.Remove(entry.Id);
            }
        }
        while (entries.Count >= SpoolDrainBatchSize);

        return true;
    }

    private async Task<bool> DrainMemoryAsync(OtlpCollectorTarget target)
    {
        while (true)
        {
            byte[]? oldest;
            lock (this._bufferLock)
            {
                // Peek rather than Dequeue keeps the payload queued if the send fails.
                oldest = this._buffer.Count > 0 ? this._buffer.Peek() : null;
            }

            if (oldest == null)
            {
                return true;
            }

            if (!await this.SendAsync(target, oldest).ConfigureAwait(false))
            {
                return false;
            }

            lock (this._bufferLock)
            {
                // During the send, this payload may have been evicted to the spool or cleared by
                // DisposeAsync. It is dequeued only if it is still the same array at the head.
                if (this._buffer.Count > 0 && this._buffer.Peek() == oldest)
                {
                    this._buffer.Dequeue();
                }
            }
        }
    }

    private async Task<bool> SendAsync(OtlpCollectorTarget target, byte[] payload)
    {
        try
        {
            using var content = new ByteArrayContent(payload);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // Requests go over plain HTTP to the OTLP traces path on the target's host and port.
            Uri uri = new UriBuilder("http", target.Host, target.Port, "/v1/traces").Uri;
            using HttpResponseMessage response = await this._httpClient.PostAsync(uri, content).ConfigureAwait(false);
            // Any status outside 2xx counts as a failure, so the payload stays queued.
            if (!response.IsSuccessStatusCode)
            {
                Debug.Log.Warn(Debug.Log.IsDebugEnabled
                    ? $"An OTLP trace export request to {target.Host}:{target.Port} with payload size {payload.Length} was rejected with status {(int)response.StatusCode}"
                    : $"An OTLP trace export with payload size {payload.Length} was rejected with status {(int)response.StatusCode}");
                return false;
            }

            if (Debug.Log.IsDebugEnabled)
            {
                Debug.Log.Debug($"Sent an OTLP trace export request to {target.Host}:{target.Port} with payload size {payload.Length}");
            }
            else
            {
                Debug.Log.Info($"Sent an OTLP trace export with payload size {payload.Length}");
            }

            return true;
        }
        catch (Exception exc)
        {
            Debug.Log.Warn(Debug.Log.IsDebugEnabled
                ? $"Failed to send an OTLP trace export request to {target.Host}:{target.Port}: {exc.Message}"
                : "Failed to send an OTLP trace export request: " + exc.Message);
            return false;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Stopping the timer first means no new timer-driven flush starts while the buffer is
        // emptied.
        this._timer.Dispose();
        List<byte[]> pending;
        lock (this._bufferLock)
        {
            // The buffer is copied and cleared under the lock, then spooled oldest first outside
            // it.
            pending = new List<byte[]>(this._buffer);
            this._buffer.Clear();
        }

        foreach (byte[] payload in pending)
        {
            this._spool.Enqueue(payload);
        }

        return ValueTask.CompletedTask;
    }
}
