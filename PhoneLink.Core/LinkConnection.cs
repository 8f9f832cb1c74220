/*
 * Wraps one TLS stream as a framed link: writes are serialised under a lock, reads answer Ping and
 * turn Pong into a round-trip time, and a keep-alive loop aborts the link after a period of
 * silence. Abort closes everything exactly once and raises Closed; send and read failures both go
 * through it. The receive timestamp used by the keep-alive check is updated only inside
 * ReadRawAsync, so some caller has to keep reading while RunKeepAliveAsync runs. PhoneLinkLog in
 * the same file is a process-wide sink that forwards each line to an event and optionally appends
 * it to a file.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhoneLink.Core;

/// <summary>
/// One cross-device link over an authenticated TLS stream. Handles keep-alive and framing.
/// </summary>
public sealed class LinkConnection : IAsyncDisposable
{
    public byte[] RemoteCertDer { get; }
    public string RemoteFingerprint { get; }
    public IPEndPoint RemoteEndPoint { get; }
    /// <summary>
    /// Stays -1 until the first Pong passes the checks in ReadAsync.
    /// </summary>
    public long RttMicros { get; private set; } = -1;
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan LinkLostAfter = TimeSpan.FromSeconds(6);
    /// <summary>
    /// A single clock for the whole process; Ping payloads carry its value and the peer echoes it
    /// back, so a Pong's timestamp can be compared with this clock.
    /// </summary>
    static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// There are 10 ticks per microsecond, so 2.5 s, which is 25,000,000 ticks, gives 2,500,000.
    /// </summary>
    public static ulong NowMicros => (ulong)(Clock.Elapsed.Ticks / TimeSpan.TicksPerMicrosecond);

    readonly TcpClient _tcp;
    readonly SslStream _ssl;
    /// <summary>
    /// Keeps the bytes of one frame from interleaving with another sender's frame, which matters
    /// most on the large-payload path that writes twice.
    /// </summary>
    readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Starts at construction time, so silence is counted from connect until the first frame
    /// arrives.
    /// </summary>
    long _lastRxMs = Environment.TickCount64;
    /// <summary>
    /// 0 while open, 1 once Abort has run; only ever set through Interlocked.Exchange.
    /// </summary>
    int _closed;

    internal LinkConnection(TcpClient tcp, SslStream ssl, byte[] remoteCertDer)
    {
        _tcp = tcp;
        _ssl = ssl;
        RemoteCertDer = remoteCertDer;
        RemoteFingerprint = PhoneLinkCrypto.Fingerprint(remoteCertDer);
        RemoteEndPoint = (tcp.Client.RemoteEndPoint as IPEndPoint)!;
    }

    public long MillisSinceLastReceive => Environment.TickCount64 - Interlocked.Read(ref _lastRxMs);
    public bool IsClosed => Volatile.Read(ref _closed) != 0;
    public event Action<LinkConnection>? Closed;

    public async Task SendAsync(byte channel, byte type, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        if (IsClosed) throw new IOException("Connection closed");
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Payloads up to 64 KiB are copied behind the header so they go out in one write;
            // larger ones, up to 8 MiB, skip that copy and use two writes.
            if (payload.Length <= 64 * 1024)
            {
                byte[] buf = new byte[FrameCodec.HeaderSize + payload.Length];
                FrameCodec.WriteHeader(buf, channel, type, payload.Length);
                payload.Span.CopyTo(buf.AsSpan(FrameCodec.HeaderSize));
                await _ssl.WriteAsync(buf, ct).ConfigureAwait(false);
            }
            else
            {
                byte[] header = new byte[FrameCodec.HeaderSize];
                FrameCodec.WriteHeader(header, channel, type, payload.Length);
                await _ssl.WriteAsync(header, ct).ConfigureAwait(false);
                await _ssl.WriteAsync(payload, ct).ConfigureAwait(false);
            }
            await _ssl.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException and not FramingException or ObjectDisposedException or SocketException)
        {
            // Any transport failure closes the whole link, so later senders fail fast via
            // IsClosed. A payload over the cap fails before anything is written and leaves it open.
            Abort();
            throw new IOException("Send failed", ex);
        }
        finally
        {
            // Released on every path, including after a failure has aborted the link.
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Serialising with the runtime type writes every property of derived or anonymous objects, not
    /// just those of the declared object type.
    /// </summary>
    public Task SendJsonAsync(object message, byte channel = Channels.Control, CancellationToken ct = default) =>
        SendAsync(channel, FrameType.Json, JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), JsonOptions), ct);

    /// <summary>
    /// Low-level read without any automatic handling.
    /// </summary>
    public async ValueTask<Frame?> ReadRawAsync(CancellationToken ct)
    {
        try
        {
            // A null result means the peer closed cleanly; it still aborts the link.
            var frame = await FrameCodec.ReadAsync(_ssl, ct).ConfigureAwait(false);
            if (frame is not null)
                Interlocked.Exchange(ref _lastRxMs, Environment.TickCount64);
            else
                Abort();
            return frame;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException
                                   or OperationCanceledException)
        {
            Abort();
            // Cancellation aborts the link too and is then rethrown; other transport errors become
            // null, just like an end of stream.
            if (ex is OperationCanceledException) throw;
            return null;
        }
    }

    /// <summary>Reads the next frame, consuming keep-alive traffic automatically.</summary>
    public async ValueTask<Frame?> ReadAsync(CancellationToken ct)
    {
        while (true)
        {
            var frame = await ReadRawAsync(ct).ConfigureAwait(false);
            if (frame is null) return null;

            if (frame.Value.Type == FrameType.Ping)
            {
                // The Ping is echoed on the same channel with an unchanged payload; if the send
                // fails, SendAsync has already aborted the link, so the read ends with null.
                try { await SendAsync(frame.Value.Channel, FrameType.Pong, frame.Value.Payload, ct).ConfigureAwait(false); }
                catch (IOException) { return null; }
                continue;
            }

            if (frame.Value.Type == FrameType.Pong)
            {
                if (frame.Value.Payload.Length == 8)
                {
                    ulong sent = BinaryPrimitives.ReadUInt64BigEndian(frame.Value.Payload.Span);
                    ulong now = NowMicros;
                    // Values from a clock that ran backwards, or round trips of 60 s or more, are
                    // dropped; sent 5,000,000 and now 5,012,000 gives an RTT of 12,000 µs.
                    if (now >= sent && now - sent < 60_000_000)
                        RttMicros = (long)(now - sent);
                }
                continue;
            }
            return frame;
        }
    }

    /// <summary>Sends Ping every interval; closes when nothing was received for <see cref="LinkLostAfter"/>.</summary>
    public async Task RunKeepAliveAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !IsClosed)
            {
                // It sends, waits 2 s, then checks, so with a 6 s limit about three pings go out
                // with no reply before the link is dropped.
                await SendAsync(Channels.Control, FrameType.Ping, FrameCodec.PingPayload(NowMicros), ct)
                    .ConfigureAwait(false);
                await Task.Delay(PingInterval, ct).ConfigureAwait(false);
                if (MillisSinceLastReceive > LinkLostAfter.TotalMilliseconds)
                {
                    PhoneLinkLog.Warn($"Link lost (no bytes for {MillisSinceLastReceive} ms) {RemoteEndPoint}");
                    Abort();
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }

    public void Abort()
    {
        // The first caller wins; later calls return at once, so Closed is raised at most once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // Each close step swallows its own exception so that a socket already torn down cannot
        // stop the remaining steps or the event.
        try { _tcp.Client.Shutdown(SocketShutdown.Both); } catch { }
        try { _ssl.Dispose(); } catch { }
        try { _tcp.Dispose(); } catch { }
        // Raised on whichever thread aborted first, which may be a reader, a sender or the
        // keep-alive loop.
        Closed?.Invoke(this);
    }

    public ValueTask DisposeAsync()
    {
        Abort();
        return ValueTask.CompletedTask;
    }

    public static JsonElement ParseJson(ReadOnlyMemory<byte> payload)
    {
        // Clone detaches the element from the document, which would otherwise be unusable once it
        // is disposed at the end of this method.
        using var doc = JsonDocument.Parse(payload);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Messages are JSON objects whose string property "type" names the message kind; anything else
    /// yields null.
    /// </summary>
    public static string? TypeOf(JsonElement e) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString()
            : null;

    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}

/// <summary>
/// Line fires for every message even before Init; the file is only written after Init has set a
/// path.
/// </summary>
public static class PhoneLinkLog
{
    static string? _file;
    static readonly object Gate = new();

    public static event Action<string>? Line;

    public static string? FilePath => _file;

    public static void Init(string appName, string? directory = null)
    {
        directory ??= Path.Combine(DeviceIdentity.DefaultDirectory, "logs");
        Directory.CreateDirectory(directory);
        _file = Path.Combine(directory, appName + ".log");
        try
        {
            // Rotation happens only at Init: a file over 2,000,000 bytes replaces any earlier .old
            // file, and an IOException just leaves the current file in place.
            if (File.Exists(_file) && new FileInfo(_file).Length > 2_000_000)
                File.Move(_file, _file + ".old", true);
        }
        catch (IOException)
        { }
    }

    public static void Info(string msg) => Write("I", msg);

    public static void Warn(string msg) => Write("W", msg);

    public static void Debug(string msg) => Write("D", msg);

    public static void Error(string msg, Exception? ex = null) => Write("E", ex is null ? msg : $"{msg}: {ex.GetType().Name}: {ex.Message}");

    static void Write(string level, string msg)
    {
        // Local wall-clock time of day only, with no date part.
        string line = $"{DateTime.Now:HH:mm:ss.fff} {level} {msg}";
        // Handlers run on the logging thread, outside the lock, before the file write.
        Line?.Invoke(line);
        if (_file is null) return;
        // The lock serialises appends from threads within this process only.
        lock (Gate)
        {
            try
            {
                // Open and close per line: survives log rotation and never holds a handle.
                File.AppendAllText(_file, line + Environment.NewLine);
            }
            catch (IOException)
            { }
        }
    }
}
