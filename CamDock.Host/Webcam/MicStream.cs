/*
 * Serves the phone's microphone to local players as one HTTP stream. Each accepted connection has
 * its request headers read, gets an HTTP/1.0 response and a WAV header, and is then added to
 * _clients. Push appends incoming PCM to a shared buffer. A dedicated pump thread takes one 10 ms
 * block about every 10 ms, or silence when too little is buffered, and writes that same block to
 * every client. _buf, _len, _primed and _clients are shared between these paths under _gate.
 * Changed fires on connects, disconnects and when audio starts arriving.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PhoneLink.Core;

namespace CamDock.Host.Webcam;

/// <summary>
/// Puts the phone's microphone on a URL a player can open.
///
/// Serves 48 kHz mono signed 16-bit PCM as an endless WAV over HTTP on the loopback address,
/// paced in 10 ms blocks; when no audio is buffered the players get silence.
/// </summary>
public sealed class MicStream : IDisposable
{
    public const int Port = 47610;
    public const int Rate = 48000;
    private const int BlockSamples = 480;           // 10 ms at 48 kHz
    private const int BlockBytes = BlockSamples * 2;
    /// <summary>
    /// 1920 samples of 2 bytes is 3840 bytes, and 20 blocks of 960 bytes is 19,200 bytes, or 200
    /// ms.
    /// </summary>
    private const int TargetBytes = 1920 * 2;       // 40 ms
    private const int MaxBytes = 20 * BlockBytes;

    public static string Url => $"http://127.0.0.1:{Port}/mic.wav";
    public int Clients { get { lock (_gate) return _clients.Count; } }
    /// <summary>
    /// True only if a push came within the last second. The -100000 start value keeps it false
    /// until the first push.
    /// </summary>
    public bool Receiving => _clock.ElapsedMilliseconds - Interlocked.Read(in _lastPushMs) < 1000;
    public event Action? Changed;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private readonly List<NetworkStream> _clients = new();
    private readonly byte[] _buf = new byte[MaxBytes * 2];
    private int _len;
    private bool _primed;
    private long _lastPushMs = -100000;
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private MicStream(TcpListener listener)
    {
        _listener = listener;
        // The task is not awaited; it runs until the token is cancelled or the listener stops.
        AcceptLoopAsync(_cts.Token);
        new Thread(PumpLoop) { IsBackground = true, Name = "camdock-mic-pump", Priority = ThreadPriority.AboveNormal }.Start();
    }

    /// <summary>Null when the port is taken; the phone-camera pin must not go down with it.</summary>
    public static MicStream? TryStart()
    {
        var l = new TcpListener(IPAddress.Loopback, Port);
        try { l.Start(); }
        catch (SocketException ex)
        {
            PhoneLinkLog.Warn($"Mic stream: port {Port} is in use ({ex.SocketErrorCode}); phone mic for OBS is off");
            return null;
        }
        PhoneLinkLog.Info($"Mic stream for OBS at {Url}");
        return new MicStream(l);
    }

    /// <summary>Only 48 kHz mono signed 16-bit PCM is accepted. Anything else is refused, not resampled.</summary>
    public static bool IsSupported(ReadOnlySpan<byte> configJson)
    {
        try
        {
            using var j = System.Text.Json.JsonDocument.Parse(configJson.ToArray());
            var r = j.RootElement;
            return r.GetProperty("codec").GetString() == "pcm_s16le"
                && r.GetProperty("rate").GetInt32() == Rate
                && r.GetProperty("channels").GetInt32() == 1;
        }
        catch { return false; }
    }

    public void Push(ReadOnlySpan<byte> pcm)
    {
        if (pcm.Length == 0 || pcm.Length > MaxBytes) return;
        // Sampled before the timestamp is updated, so Changed fires only on the transition from
        // silent to receiving.
        bool wasReceiving = Receiving;
        Interlocked.Exchange(ref _lastPushMs, _clock.ElapsedMilliseconds);
        lock (_gate)
        {
            if (_len + pcm.Length > MaxBytes)
            {
                // The buffer overran. Bound the latency by dropping the oldest audio,
                // down to the target.
                int keep = Math.Max(0, TargetBytes - pcm.Length) & ~1;
                Buffer.BlockCopy(_buf, _len - keep, _buf, 0, keep);
                _len = keep;
            }
            pcm.CopyTo(_buf.AsSpan(_len));
            _len += pcm.Length;
            // The pump plays only while primed and clears the flag when it runs short, so playback
            // resumes only after 40 ms has built up again.
            if (_len >= TargetBytes) _primed = true;
        }
        if (!wasReceiving) Changed?.Invoke();
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch { break; }
            // Each connection is served without awaiting it, so one slow client does not hold up
            // the next accept.
            _ = ServeAsync(c, ct);
        }
    }

    private async Task ServeAsync(TcpClient c, CancellationToken ct)
    {
        try
        {
            c.NoDelay = true;
            // The pump writes synchronously, so a stalled player makes Write throw after about a
            // second, and that client is then dropped.
            c.SendTimeout = 1000;
            var s = c.GetStream();
            var req = new byte[4096];
            int got = 0;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The request must finish within 3 s. Otherwise the read is cancelled and the
                // catch closes the connection.
                timeout.CancelAfter(3000);
                // Reading stops at the blank line ending the headers, or once 4096 bytes arrive.
                // Anything past that is ignored.
                while (got < req.Length)
                {
                    int n = await s.ReadAsync(req.AsMemory(got), timeout.Token).ConfigureAwait(false);
                    if (n == 0) { c.Dispose(); return; }
                    got += n;
                    if (System.Text.Encoding.ASCII.GetString(req, 0, got).Contains("\r\n\r\n")) break;
                }
            }
            // Only the first bytes are checked: HEAD gets the status line alone, and any other
            // request gets the stream.
            bool head = System.Text.Encoding.ASCII.GetString(req, 0, Math.Min(got, 8)).StartsWith("HEAD ");
            var hdr = System.Text.Encoding.ASCII.GetBytes(
                "HTTP/1.0 200 OK\r\nContent-Type: audio/wav\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            await s.WriteAsync(hdr, ct).ConfigureAwait(false);
            if (head) { c.Dispose(); return; }
            await s.WriteAsync(WavHeader(), ct).ConfigureAwait(false);

            // From here the pump thread owns the stream, writing to it and disposing of it when a
            // write fails.
            lock (_gate) _clients.Add(s);
            PhoneLinkLog.Info("Mic stream: a player connected");
            Changed?.Invoke();
        }
        catch { c.Dispose(); }
    }

    private void PumpLoop()
    {
        var block = new byte[BlockBytes];
        long ticks = _clock.ElapsedTicks;
        // One slice is 10 ms in Stopwatch ticks.
        long tickSlice = Stopwatch.Frequency / 100;
        while (!_cts.IsCancellationRequested)
        {
            long now = _clock.ElapsedTicks;
            if (now < ticks)
            {
                // Sleeps until the next deadline, at least 1 ms, and then rechecks.
                Thread.Sleep(Math.Max(1, (int)((ticks - now) * 1000 / Stopwatch.Frequency)));
                continue;
            }
            ticks += tickSlice;
            // If the loop falls more than 10 slices (100 ms) behind, the deadline jumps to now
            // instead of sending the missed blocks back to back.
            if (now - ticks > tickSlice * 10) ticks = now;      // recover from a stall without a burst

            NetworkStream[] clients;
            lock (_gate)
            {
                // A full block is taken only while primed. Otherwise the block is zeroed silence
                // and priming has to start over.
                if (_primed && _len >= BlockBytes)
                {
                    Buffer.BlockCopy(_buf, 0, block, 0, BlockBytes);
                    // The rest of the buffer shifts to the front, so unread audio always starts at
                    // index 0.
                    Buffer.BlockCopy(_buf, BlockBytes, _buf, 0, _len - BlockBytes);
                    _len -= BlockBytes;
                }
                else
                {
                    Array.Clear(block);
                    _primed = false;
                }
                // The snapshot lets socket writes happen outside the lock, so Push is never
                // blocked by a slow player.
                clients = _clients.ToArray();
            }
            foreach (var s in clients)
            {
                try { s.Write(block, 0, block.Length); }
                catch
                {
                    lock (_gate) _clients.Remove(s);
                    try { s.Dispose(); } catch { }
                    PhoneLinkLog.Info("Mic stream: a player disconnected");
                    Changed?.Invoke();
                }
            }
        }
    }

    /// <summary>
    /// Builds a 44-byte PCM WAV header for one channel at 48,000 Hz: byte rate 96,000, block align
    /// 2, 16 bits per sample. Both size fields are uint.MaxValue because the stream has no end.
    /// </summary>
    internal static byte[] WavHeader()
    {
        var h = new byte[44];
        using var w = new BinaryWriter(new MemoryStream(h));
        // The u8 spans are written as raw bytes, and BinaryWriter writes the numbers
        // little-endian, as WAV requires.
        w.Write("RIFF"u8); w.Write(uint.MaxValue);
        w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(Rate);
        w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(uint.MaxValue);
        return h;
    }

    public void Dispose()
    {
        // Cancelling ends both the pump loop and the accept loop. Stopping the listener breaks a
        // pending accept, and closing the streams ends every player's download.
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        lock (_gate) { foreach (var c in _clients) try { c.Dispose(); } catch { } _clients.Clear(); }
    }
}
