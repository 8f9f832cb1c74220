using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using PhoneLink.Core;
using CamDock.Host.Native;

namespace CamDock.Host.Webcam;

/// <summary>
/// Webcam capability:
///   control JSON : webcam.state / webcam.cmd / webcam.stats / webcam.want
///   video channel: "webcam.video" (Annex-B H.264; the first record carries the config)
/// The phone's camera mode comes from the provided sessions: webcam.state carries an
/// action-bearing session; the phone opens webcam.video and may open webcam.audio only
/// when that session includes mic. Only one decoder writes to the ring, and only the
/// active peer feeds the pipeline.
/// </summary>
public sealed class WebcamModule : IPhoneLinkModule, IPhoneLinkMessageHandler, IPhoneLinkExtraCaps, IDisposable
{
    /// <summary>The mic bridge (null when unavailable). Its presence is advertised through
    /// ExtraCaps, so the phone shows the Microphone row only when it is usable here.</summary>
    public MicStream? Mic { get; set; }

    /// <summary>The host's extra capabilities, read per greeting.</summary>
    public IReadOnlyDictionary<string, int> ExtraCaps =>
        Mic is null ? new Dictionary<string, int>() : new Dictionary<string, int> { ["mic"] = 1 };

    private readonly FrameRingWriter _ring;
    private readonly ConcurrentDictionary<string, PhoneCamState> _states = new();
    private readonly ConcurrentDictionary<string, PeerContext> _peers = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Timer _statsTimer;
    private readonly object _statsGate = new();

    private volatile PeerContext? _active;
    private volatile bool _pcPaused;
    /// <summary>
    /// Starts far enough in the past that PictureFlowing is false and the first decoded frame
    /// counts as the picture starting to flow again.
    /// </summary>
    private long _lastFrameMs = -100_000;
    private int _framesThisSecond;
    private double _procMsSum;
    private int _procCount;
    private long _lastPreviewMs;
    private bool _wasLive;

    public WebcamModule(FrameRingWriter ring)
    {
        _ring = ring;
        _ring.ConsumerActiveChanged += OnConsumerChanged;
        _statsTimer = new Timer(_ => StatsTick(), null, 1000, 1000);
    }

    public string CapabilityId => "webcam";
    public int ProtocolVersion => 1;

    // ---- state for the UI (events arrive on background threads; marshal before touching UI) ----
    public PeerContext? ActivePeer => _active;
    public IReadOnlyDictionary<string, PhoneCamState> States => _states;
    public bool PcPaused => _pcPaused;
    public double FpsIn { get; private set; }
    public int DelayMs { get; private set; }
    public int FrameWidth { get; private set; }
    public int FrameHeight { get; private set; }
    public long FramesDecoded { get; private set; }

    /// <summary>Frames arrived within the last 1.5 s (regardless of the pipeline state — the
    /// UI uses this for the "stopped, but a picture is still coming in" case).</summary>
    public bool PictureFlowing => _clock.ElapsedMilliseconds - Interlocked.Read(ref _lastFrameMs) < 1500;

    public event Action? Changed;                 // state, stats, active peer — including consumer relevance
    public event Action<PreviewFrame>? Preview;   // downscaled BGRA for the Preview panel (~15 fps)

    public PhoneCamState? StateOf(PeerContext p) =>
        _states.GetValueOrDefault(p.Id);

    // ===================== IPhoneLinkModule =====================
    public async Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct)
    {
        _peers[peer.Id] = peer;
        _states[peer.Id] = new PhoneCamState();
        // Tell the new phone right away if a consumer is already using the camera.
        if (_ring.ConsumerActive)
            await SafeSend(peer, new { type = "webcam.want", on = true });
        Changed?.Invoke();
    }

    public void OnPeerDisconnected(PeerContext peer)
    {
        _peers.TryRemove(peer.Id, out _);
        _states.TryRemove(peer.Id, out _);
        // When the active phone leaves, a live phone is preferred over any other, and the slot is
        // null if none remain. The next phone has not been Live in the ring yet.
        if (_active?.Id == peer.Id)
        {
            _active = PickNextActive();
            _wasLive = false;
        }
        UpdateRingState();
        Changed?.Invoke();
    }

    public Task OnMessageAsync(PeerContext peer, string type, JsonElement m, CancellationToken ct)
    {
        if (type != "webcam.state") return Task.CompletedTask;

        var st = _states.GetOrAdd(peer.Id, _ => new PhoneCamState());
        // A missing or non-string state counts as "stopped"; size, fps and session keep their
        // previous values when absent.
        st.State = Str(m, "state") ?? "stopped";
        st.Reason = Str(m, "reason");
        st.Width = Int(m, "w", st.Width);
        st.Height = Int(m, "h", st.Height);
        st.Fps = Int(m, "fps", st.Fps);
        st.Session = Str(m, "session") ?? st.Session;
        st.Mirror = m.TryGetProperty("mirror", out var mr) && mr.ValueKind == JsonValueKind.True;
        // Optional microphone activation — a phone that doesn't send it is treated as off.
        st.Mic = m.TryGetProperty("mic", out var ma) && ma.ValueKind == JsonValueKind.True;
        // pro.owned is taken only when the phone reports it; otherwise the previous value stays.
        if (m.TryGetProperty("pro", out var pro) && pro.ValueKind == JsonValueKind.Object
            && pro.TryGetProperty("owned", out var po))
            st.ProOwned = po.ValueKind == JsonValueKind.True;
        st.LastStateUtc = DateTime.UtcNow;

        PhoneLinkLog.Info($"webcam.state {peer.Name}: {st.State} {st.Width}x{st.Height}@{st.Fps} " +
                          $"reason={st.Reason} mirror={st.Mirror}");

        // A live camera takes the active slot; any other state only fills an empty slot.
        if (st.State == "live") _active = peer;
        else if (_active is null) _active = peer;
        UpdateRingState();
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public async Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct)
    {
        if (channel.Name == "webcam.audio")
        {
            await RunAudioAsync(peer, channel, ct).ConfigureAwait(false);
            return;
        }
        if (channel.Name != "webcam.video") return;
        var st = _states.GetOrAdd(peer.Id, _ => new PhoneCamState());
        // A channel from a session other than the one reported in webcam.state is closed without
        // being read.
        if (st.Session is not null && channel.Session != st.Session)
        {
            PhoneLinkLog.Warn($"video session {channel.Session} does not match webcam.state session {st.Session}; closing");
            return;
        }

        // Video can arrive before any state message, so an empty active slot is filled here too.
        if (_active is null) _active = peer;
        using var decoder = new H264Decoder();
        bool waitKey = true;
        bool haveConfig = false;

        while (await channel.ReadAsync(ct).ConfigureAwait(false) is { } f)
        {
            switch (f.Type)
            {
                case FrameType.VideoConfig:
                    decoder.SetConfig(f.Payload.Span);
                    haveConfig = true;
                    waitKey = true;
                    break;

                case FrameType.VideoFrame:
                    var (pts, key, data) = FrameCodec.ParseVideoFrame(f.Payload);
                    // While waiting for a keyframe (at start, after a new config or after a
                    // decode failure), drop the frames in between.
                    if (waitKey && !key) continue;
                    // A keyframe without a separate config record is accepted, since the first
                    // record may carry the config inline.
                    if (!haveConfig && key) haveConfig = true;
                    waitKey = false;

                    long t0 = _clock.ElapsedTicks;
                    // Activity and mirror are captured once per frame, so a switch of the active
                    // peer during decode cannot route this frame to the ring.
                    bool isActive = _active?.Id == peer.Id;
                    bool mirror = st.Mirror;
                    // pts is cast to long for the decoder; rc < 0 signals failure, and the
                    // callback may never run for this packet.
                    int rc = decoder.Decode(data.Span, (long)pts, key, (in Nv12Frame fr) => HandleFrame(in fr, isActive, mirror, t0));
                    if (rc < 0)
                    {
                        PhoneLinkLog.Warn($"decode failed 0x{rc:X8}; waiting for the next keyframe");
                        waitKey = true;
                    }
                    break;
            }
        }
        // When the active peer's video ends, the ring state is recomputed so it leaves Live.
        if (_active?.Id == peer.Id) UpdateRingState();
    }

    /// <summary>
    /// Microphone uplink for this peer: a session opened only when the provided session includes
    /// mic. Only the active camera's audio reaches the Mic; audio from other peers is read and
    /// discarded so their channels stay open.
    /// </summary>
    private async Task RunAudioAsync(PeerContext peer, LinkChannel channel, CancellationToken ct)
    {
        var st = _states.GetOrAdd(peer.Id, _ => new PhoneCamState());
        if (Mic is null) return; // no bridge → close the channel immediately
        if (st.Session is not null && channel.Session != st.Session)
        {
            PhoneLinkLog.Warn($"audio session {channel.Session} does not match webcam.state session {st.Session}; closing");
            return;
        }
        bool formatOk = false;
        long frames = 0;
        while (await channel.ReadAsync(ct).ConfigureAwait(false) is { } f)
        {
            if (f.Type == FrameType.AudioConfig)
            {
                formatOk = MicStream.IsSupported(f.Payload.Span);
                if (!formatOk)
                    PhoneLinkLog.Warn("audio format not supported: " +
                        System.Text.Encoding.UTF8.GetString(f.Payload.Span));
                continue;
            }
            // The first 8 bytes of each audio frame are skipped before pushing; a frame of 8 bytes
            // or less has no samples.
            if (f.Type != FrameType.AudioFrame || !formatOk || f.Payload.Length <= 8) continue;
            // Audio from inactive peers is still read so the channel keeps draining.
            if (_active?.Id != peer.Id) continue;
            Mic.Push(f.Payload.Span[8..]);
            if (++frames == 1) PhoneLinkLog.Info($"mic audio from {peer.Name}");
        }
    }

    private unsafe void HandleFrame(in Nv12Frame fr, bool isActive, bool mirror, long t0Ticks)
    {
        // Inactive peers still decode every frame so that switching to them needs no new keyframe,
        // but they never write to the ring or the stats.
        if (!isActive) return;       // inactive cameras are decoded only to keep the codec state alive

        // While the PC is paused the ring is not written, yet stats and preview keep running.
        if (!_pcPaused)
            _ring.Write(fr.Y, fr.UV, fr.Width, fr.Height, fr.Pitch, fr.PtsMicros, mirror);

        OnFrameDecoded(in fr, mirror, t0Ticks);
    }

    private void OnFrameDecoded(in Nv12Frame fr, bool mirror, long t0Ticks)
    {
        long now = _clock.ElapsedMilliseconds;
        double procMs = (_clock.ElapsedTicks - t0Ticks) * 1000.0 / Stopwatch.Frequency;
        bool stateChanged;
        lock (_statsGate)
        {
            _framesThisSecond++;
            _procMsSum += procMs;
            _procCount++;
            // More than 1.5 s since the previous frame means the flow resumed, so the ring state
            // may need to move back to Live.
            stateChanged = now - _lastFrameMs > 1500;   // the picture starts flowing again
            // Written with Interlocked because PictureFlowing reads it with Interlocked.Read from
            // other threads outside the lock.
            Interlocked.Exchange(ref _lastFrameMs, now);
        }
        FramesDecoded++;
        if (FrameWidth != fr.Width || FrameHeight != fr.Height) { FrameWidth = fr.Width; FrameHeight = fr.Height; stateChanged = true; }
        if (stateChanged) { UpdateRingState(); Changed?.Invoke(); }

        var preview = Preview;
        // A 66 ms gap limits the preview to about 15 fps, and no BGRA conversion happens without a
        // subscriber.
        if (preview is null || now - _lastPreviewMs < 66) return;
        _lastPreviewMs = now;
        // Downscale + convert to BGRA for the preview panel.
        int pw = Math.Min(960, fr.Width);
        // Keeps the aspect ratio at a width of at most 960, with a height of at least 2. For
        // example, 1920x1080 becomes 960x540.
        int ph = Math.Max(2, (int)((long)fr.Height * pw / fr.Width));
        var bgra = new byte[pw * ph * 4];
        unsafe
        {
            fixed (byte* dst = bgra)
                NativeMethods.CD_Nv12ToBgra(fr.Y, fr.UV, fr.Width, fr.Height, fr.Pitch, dst, pw, ph, pw * 4, mirror ? 1 : 0);
        }
        preview(new PreviewFrame(bgra, pw, ph));
    }

    private void StatsTick()
    {
        int fps; double procAvg;
        lock (_statsGate)
        {
            fps = _framesThisSecond;
            procAvg = _procCount > 0 ? _procMsSum / _procCount : 0;
            _framesThisSecond = 0; _procMsSum = 0; _procCount = 0;
        }
        FpsIn = fps;
        // Delay estimate: half the round trip + processing.
        var p = _active;
        long rtt = p?.RttMicros ?? -1;
        // RttMicros is a round trip in microseconds: dividing by 2000 gives one-way milliseconds.
        // For example, an RTT of 40000 µs plus 3.2 ms of processing gives 20 + 3.2, reported as
        // 23.
        DelayMs = rtt >= 0 ? (int)Math.Round(rtt / 2000.0 + procAvg) : (int)Math.Round(procAvg);

        // The timer is what notices a stalled picture: with no frames arriving, nothing else would
        // drop the ring out of Live.
        if (!PictureFlowing && _ring.State == RingHostState.Live) UpdateRingState();

        if (p is not null && fps > 0)
            _ = SafeSend(p, new { type = "webcam.stats", delayMs = DelayMs, fps = Math.Round((double)fps, 1) });
        Changed?.Invoke();
    }

    /// <summary>Derives the ring state from the PC pause, the active camera's state and the picture flow.</summary>
    private void UpdateRingState()
    {
        var p = _active;
        var st = p is not null ? _states.GetValueOrDefault(p.Id) : null;
        // The PC pause wins over everything; Live needs both a "live" report and frames within 1.5
        // s.
        var s = _pcPaused ? RingHostState.Paused
              : st?.State == "paused" ? RingHostState.Paused
              : st?.State == "live" && PictureFlowing ? RingHostState.Live
              : _wasLive && st?.State != "stopped" ? RingHostState.Mirroring
              : RingHostState.Idle;
        // Mirroring is reachable only after the active camera has been Live once, and it ends only
        // on an explicit "stopped" or when that camera leaves, so a pause or a stall keeps it.
        if (s == RingHostState.Live) _wasLive = true;
        else if (st?.State == "stopped") _wasLive = false;   // explicit stop, not a pause
        if (_ring.State != s)
        {
            _ring.State = s;
            PhoneLinkLog.Info($"Camera output: {s}");
        }
    }

    /// <summary>
    /// Dictionary order is unspecified, so which of several live phones is picked is arbitrary.
    /// </summary>
    private PeerContext? PickNextActive()
        => _peers.Values.FirstOrDefault(p => _states.GetValueOrDefault(p.Id)?.State == "live")
           ?? _peers.Values.FirstOrDefault();

    public async Task SetPcPausedAsync(bool paused)
    {
        _pcPaused = paused;
        UpdateRingState();
        var p = _active;
        if (p is not null)
            await SafeSend(p, new { type = "webcam.cmd", cmd = paused ? "pause" : "resume", value = (double?)null });
        Changed?.Invoke();
    }

    public Task SendCommandAsync(string cmd, double? value = null)
    {
        var p = _active;
        if (p is null) return Task.CompletedTask;
        return SafeSend(p, new { type = "webcam.cmd", cmd, value });
    }

    private void OnConsumerChanged(bool on)
    {
        // Every connected phone is told, not just the active one, so each can start or stop its
        // camera.
        foreach (var p in _peers.Values)
            _ = SafeSend(p, new { type = "webcam.want", on });
        Changed?.Invoke();
    }

    private static async Task SafeSend(PeerContext p, object msg)
    {
        try { await p.SendJsonAsync(msg).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    private static string? Str(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static int Int(JsonElement e, string n, int fallback)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var x) ? x : fallback;

    public void Dispose()
    {
        _statsTimer.Dispose();
        _ring.ConsumerActiveChanged -= OnConsumerChanged;
    }
}
