/*
 * Sends JSON requests and file uploads to one server as raw HTTP/1.1 over a single SslSocket and
 * parses the responses by hand. FetchAsync and UploadAsync both go through ExchangeAsync. It holds
 * a one-slot semaphore for the whole exchange, opens the socket on first use and builds the bytes
 * with BuildRequest. Exchange then sends them and reads the head and body on a pool thread. The
 * socket stays open between calls unless the server asks to close or the body ran until end of
 * stream; ResetConnection and Dispose drop it.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// HTTP/1.1 with snake_case JSON bodies over one kept-alive SslSocket, one request at a time. A
/// reused connection that fails before any answer is opened again once. An empty body reads as
/// null; an error status throws the HttpException of its kind.
/// </summary>
public class SslRestFetcher(Uri baseUrl, string? caCertificate, SpaConfig? spa, string? overrideSrcIp, int timeoutSeconds, int? apiVersion)
    : IRestFetcher
{
    /// <summary>
    /// Initial and maximum count of 1: only one open or exchange uses the socket at a time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null before the first open and after a reset; ExchangeAsync opens a socket on demand.
    /// </summary>
    private ICommunication? _socket;

    public async Task ConnectAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await OpenAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public void ResetConnection()
    {
        _socket?.Dispose();
        _socket = null;
    }

    public void Dispose() => ResetConnection();

    public async Task<TOut> FetchAsync<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout)
    {
        // The location must contain a colon. "POST:/api/x" gives separator 4, method "POST" and
        // path "/api/x". Without a colon, separator is -1 and the range throws.
        var separator = location.IndexOf(':');
        var method = location[..separator];
        // Serializing by the runtime type keeps properties of derived types. Null data sends no
        // body and Content-Length 0.
        var body = data == null ? null : JsonSerializer.SerializeToUtf8Bytes(data, data.GetType(), Serializer.SnakeCaseJson);
        var response = await ExchangeAsync(method, location[(separator + 1)..], body, "application/json", header, extraTimeout)
            .ConfigureAwait(false);
        // An empty body returns default: null for reference types and zero for value types.
        if (response.Length == 0)
        {
            return default!;
        }

        try
        {
            return JsonSerializer.Deserialize<TOut>(response, Serializer.SnakeCaseJson)!;
        }
        catch (JsonException e)
        {
            throw new FormatException($"The answer to '{location}' is not the JSON expected: {e.Message}", e);
        }
    }

    public async Task UploadAsync(string location, string filePath, AuthorizationHeader header)
    {
        // The whole file is read into memory and always sent with POST. The extra timeout is 0
        // here.
        await ExchangeAsync("POST", location, await File.ReadAllBytesAsync(filePath).ConfigureAwait(false),
            "application/zip", header, 0).ConfigureAwait(false);
    }

    private async Task OpenAsync()
    {
        // The socket is stored only after its connect succeeds, so a failed connect never leaves
        // an unconnected socket in _socket.
        var socket = new SslSocket(baseUrl, caCertificate, spa, overrideSrcIp, timeoutSeconds, "controller");
        await socket.ConnectAsync().ConfigureAwait(false);
        _socket = socket;
    }

    private async Task<byte[]> ExchangeAsync(string method, string path, byte[]? body, string contentType,
        AuthorizationHeader? header, int extraTimeout)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only a socket left open by an earlier call earns the single retry below; a freshly
            // opened one does not.
            var reused = _socket != null;
            if (!reused)
            {
                await OpenAsync().ConfigureAwait(false);
            }

            // The request is built once, so a retry sends exactly the same bytes.
            var request = BuildRequest(method, path, body, contentType, header);
            HttpResponse response;
            try
            {
                // Exchange blocks on socket reads, so it runs on a pool thread instead of the
                // caller's.
                response = await Task.Run(() => Exchange(request, extraTimeout)).ConfigureAwait(false);
            }
            catch (IOException e) when (reused && e is not HttpResponseStartedException)
            {
                // The retry covers failures while sending or while reading the head, which is how
                // a kept-alive connection closed by the server shows up. A failure on the second
                // attempt propagates.
                Log.Debug($"Kept-alive connection to '{baseUrl.Authority}' failed ({e.Message}). Connecting again.");
                ResetConnection();
                await OpenAsync().ConfigureAwait(false);
                response = await Task.Run(() => Exchange(request, extraTimeout)).ConfigureAwait(false);
            }

            // The server asked to close, or the body ran until close; the next call opens a fresh
            // socket.
            if (response.Close)
            {
                ResetConnection();
            }

            Log.Debug($"{method} {path}: {response.Status}");
            // Anything outside 200–299, for example 302 or 404, throws. The connection has already
            // been kept or dropped above, so it stays usable after an error status.
            if (response.Status is < 200 or >= 300)
            {
                throw HttpException.FromStatus(response.Status, response.Reason, Encoding.UTF8.GetString(response.Body));
            }

            return response.Body;
        }
        finally
        {
            _lock.Release();
        }
    }

    private byte[] BuildRequest(string method, string path, byte[]? body, string contentType, AuthorizationHeader? header)
    {
        var text = new StringBuilder()
            .Append($"{method} {baseUrl.AbsolutePath.TrimEnd('/')}{path} HTTP/1.1\r\n")
            .Append($"Host: {baseUrl.Authority}\r\n")
            .Append(apiVersion == null ? "Accept: application/json\r\n" : $"Accept: application/json; version={apiVersion}\r\n")
            .Append($"Content-Length: {body?.Length ?? 0}\r\n");
        if (body != null)
        {
            text.Append($"Content-Type: {contentType}\r\n");
        }

        if (header != null)
        {
            text.Append($"Authorization: {header.Authorization}\r\n");
        }

        // The blank line ends the head; the body bytes follow unchanged.
        var head = Encoding.ASCII.GetBytes(text.Append("\r\n").ToString());
        return body == null ? head : [.. head, .. body];
    }

    /// <summary>
    /// Sends the request and reads one answer, its body by Content-Length, chunks or until close.
    /// </summary>
    private HttpResponse Exchange(byte[] request, int extraTimeout)
    {
        // Exchange runs only under ExchangeAsync's lock, after _socket has been set.
        var socket = _socket!;
        // The socket wipes what it sends, so a retry needs a copy of its own.
        socket.Send((byte[])request.Clone());

        var buffer = new List<byte>();
        int headEnd;
        // Reads are appended until the blank line appears. Bytes past it stay in the buffer as the
        // start of the body, and each pass searches again from the beginning.
        while ((headEnd = IndexOf(buffer, "\r\n\r\n"u8.ToArray())) < 0)
        {
            buffer.AddRange(socket.Read(extraTimeout));
        }

        var headLines = Encoding.ASCII.GetString(buffer.GetRange(0, headEnd).ToArray()).Split("\r\n");
        // "HTTP/1.1 404 Not Found" splits into at most three parts, so the reason keeps its
        // spaces.
        var statusLine = headLines[0].Split(' ', 3);
        // Header names match regardless of case, a repeated header keeps its last value, and lines
        // without a colon are dropped.
        var headers = headLines.Skip(1).Select(line => line.Split(':', 2))
            .Where(pair => pair.Length == 2)
            .GroupBy(pair => pair[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
        var rest = buffer.GetRange(headEnd + 4, buffer.Count - headEnd - 4);
        var close = headers.TryGetValue("Connection", out var connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase);

        byte[] body;
        try
        {
            // Chunked transfer encoding takes precedence over any Content-Length header.
            if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                body = ReadChunked(socket, rest, extraTimeout);
            }
            else if (headers.TryGetValue("Content-Length", out var length))
            {
                // Reading continues until at least Content-Length bytes are in hand. Any bytes
                // beyond that are discarded.
                var contentLength = int.Parse(length, CultureInfo.InvariantCulture);
                while (rest.Count < contentLength)
                {
                    rest.AddRange(socket.Read(extraTimeout));
                }

                body = rest.GetRange(0, contentLength).ToArray();
            }
            else
            {
                // With no length information, the body ends when the stream closes. Close is
                // forced so the socket is not used again.
                body = ReadUntilClosed(socket, rest, extraTimeout);
                close = true;
            }
        }
        catch (IOException e)
        {
            // Once the head has arrived, a failure is wrapped so that ExchangeAsync does not send
            // the request a second time.
            throw new HttpResponseStartedException(e);
        }

        // A status line with no reason, such as "HTTP/1.1 204", gives an empty reason.
        return new HttpResponse(int.Parse(statusLine[1], CultureInfo.InvariantCulture), statusLine.Length > 2 ? statusLine[2] : "", body, close);
    }

    private static byte[] ReadChunked(ICommunication socket, List<byte> data, int extraTimeout)
    {
        var body = new List<byte>();
        var position = 0;
        while (true)
        {
            int lineEnd;
            while ((lineEnd = IndexOf(data, "\r\n"u8.ToArray(), position)) < 0)
            {
                data.AddRange(socket.Read(extraTimeout));
            }

            // The size line is hexadecimal, and any chunk extension after ';' is dropped: "1a;x=y"
            // gives 26.
            var sizeText = Encoding.ASCII.GetString(data.GetRange(position, lineEnd - position).ToArray()).Split(';')[0];
            var size = int.Parse(sizeText, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            position = lineEnd + 2;
            // Waits until the chunk data and the CRLF after it have arrived.
            while (data.Count < position + size + 2)
            {
                data.AddRange(socket.Read(extraTimeout));
            }

            // A zero-size chunk is the last one. Its CRLF has been read, and the body collected so
            // far is returned.
            if (size == 0)
            {
                return body.ToArray();
            }

            body.AddRange(data.GetRange(position, size));
            // Moves past the chunk's data and its trailing CRLF to the next size line.
            position += size + 2;
        }
    }

    private static byte[] ReadUntilClosed(ICommunication socket, List<byte> data, int extraTimeout)
    {
        try
        {
            while (true)
            {
                data.AddRange(socket.Read(extraTimeout));
            }
        }
        catch (IOException)
        {
            return data.ToArray();
        }
    }

    private static int IndexOf(List<byte> data, byte[] pattern, int start = 0)
    {
        // Linear scan from start, which lets ReadChunked skip data it has already consumed.
        // Returns -1 when the pattern is absent or the data is shorter than the pattern.
        for (var i = start; i <= data.Count - pattern.Length; i++)
        {
            var match = true;
            for (var j = 0; j < pattern.Length && match; j++)
            {
                match = data[i + j] == pattern[j];
            }

            if (match)
            {
                return i;
            }
        }

        return -1;
    }

    private record HttpResponse(int Status, string Reason, byte[] Body, bool Close);

    /// <summary>
    /// The answer had begun, so the request is not sent again.
    /// </summary>
    private class HttpResponseStartedException(IOException inner) : IOException(inner.Message, inner);
}
