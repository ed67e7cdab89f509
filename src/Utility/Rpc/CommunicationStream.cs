/*
 * Adapts a pair of receive and send delegates into a System.IO.Stream so StreamJsonRpc can run
 * newline-delimited JSON-RPC over them. The Attach overloads build the stream from either a byte
 * communication or a text-message one. They use it as both reader and writer of a JsonRpc with the
 * System.Text.Json formatter, register the target and start listening. Reads hand out each
 * received chunk piece by piece until it is used up, then receive again, and writes send each
 * buffer as one chunk. Disposing the stream disposes the communication.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;
using StreamJsonRpc;

namespace Shared.Utility.Rpc;

/// <summary>
/// A duplex stream over an ICommunication, or over the messages of an ITextMessageCommunication, so
/// StreamJsonRpc can speak newline-delimited JSON on it. A lost connection reads as the end of the
/// stream.
/// </summary>
public sealed class CommunicationStream(Func<Task<byte[]>> receiveAsync, Func<byte[], Task> sendAsync, IDisposable communication)
    : System.IO.Stream
{
    /// <summary>
    /// Holds the last received chunk, and bytes before _pendingOffset have already been handed out.
    /// It starts empty, so the first read always receives.
    /// </summary>
    private byte[] _pending = [];
    private int _pendingOffset;

    /// <summary>
    /// Starts a JSON-RPC connection with the target's methods on the communication.
    /// </summary>
    public static JsonRpc Attach(ICommunication communication, object target, JsonRpcTargetOptions? options = null) =>
        Attach(new CommunicationStream(communication.ReadAsync, communication.SendAsync, communication), target, options);

    /// <summary>
    /// Each message is one line of the stream.
    /// </summary>
    public static JsonRpc Attach(ITextMessageCommunication communication, object target, JsonRpcTargetOptions? options = null) =>
        Attach(new CommunicationStream(async () => Encoding.UTF8.GetBytes(await communication.ReadMessageAsync().ConfigureAwait(false) + "\n"),
            bytes => communication.SendMessageAsync(Encoding.UTF8.GetString(bytes)), communication), target, options);

    private static JsonRpc Attach(CommunicationStream stream, object target, JsonRpcTargetOptions? options)
    {
        var jsonRpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
        // The target is added before StartListening, so every incoming request finds its methods.
        jsonRpc.AddLocalRpcTarget(target, options);
        jsonRpc.StartListening();
        return jsonRpc;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_pendingOffset >= _pending.Length)
        {
            try
            {
                // Only an IOException ends the stream; cancellation and other exceptions propagate
                // to the reader.
                _pending = await receiveAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
                _pendingOffset = 0;
            }
            catch (IOException)
            {
                // Returning 0 tells the reader that the stream has ended.
                return 0;
            }
        }

        // For example, a 10-byte chunk read through a 4-byte buffer gives 4, 4 and then 2 before
        // the next receive. A received empty array also gives 0, which a reader takes as the end
        // of the stream.
        var count = Math.Min(buffer.Length, _pending.Length - _pendingOffset);
        _pending.AsMemory(_pendingOffset, count).CopyTo(buffer);
        _pendingOffset += count;
        return count;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // ToArray copies the bytes, so the caller may reuse its buffer after the await.
        await sendAsync(buffer.ToArray()).ConfigureAwait(false);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// The range copies just the written slice, and the call blocks until the send finishes.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) =>
        sendAsync(buffer[offset..(offset + count)]).GetAwaiter().GetResult();

    /// <summary>
    /// Writes buffer nothing, so flushing has no work to do.
    /// </summary>
    public override void Flush()
    {
    }

    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            communication.Dispose();
        }

        base.Dispose(disposing);
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    /// <summary>
    /// The stream cannot seek, so Length, Position, Seek and SetLength all throw.
    /// </summary>
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
