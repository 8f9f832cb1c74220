/*
 * Runs the PC side of the phone link. StartAsync binds a TCP listener on the first free port in a
 * configured range, optionally advertises it over mDNS, and starts an accept loop that gives each
 * connection its own task. After TLS, the first control JSON frame of a connection picks its path.
 * "hello" starts a control session, pairing first if needed; "open" attaches a data channel to a
 * peer that is already registered. Peers are kept by certificate fingerprint in a concurrent
 * dictionary, which control sessions, data channels, Disconnect and DisposeAsync all share. The
 * pairing invite is shared state guarded by a lock and replaced after each successful token use.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>
/// The PC's half of the protocol: TCP/TLS listener, mDNS advertisement, pairing
/// state machine, per-peer sessions, and module dispatch. One instance serves all linked phones.
/// </summary>
public sealed class PhoneLinkHost : IAsyncDisposable
{
    private readonly PhoneLinkHostOptions _options;
    private TcpListener? _listener;
    private MdnsAdvertiser? _mdns;
    private PairingInvite? _invite;

    /// <summary>
    /// Keyed by the remote certificate fingerprint with ordinal comparison. A newer control session
    /// for the same fingerprint displaces the older one, so each phone has at most one registered
    /// peer.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerContext> _peers = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled only in DisposeAsync. Its token flows into the accept loop and into every
    /// connection handler.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards _invite. Reading, renewing and consuming the invite all take this lock, so one token
    /// cannot be accepted twice by racing connections.
    /// </summary>
    private readonly object _inviteGate = new();

    public PhoneLinkHost(PhoneLinkHostOptions options) => _options = options;

    public DeviceIdentity Identity => _options.Identity;
    public PinStore Pins => _options.Pins;
    public string PcName => _options.PcName;
    public int Port { get; private set; }
    public bool IsListening => _listener is not null;
    public bool IsAdvertising => _mdns?.IsRunning == true;
    /// <summary>
    /// Returns a snapshot list, so callers can enumerate it while peers connect and disconnect.
    /// </summary>
    public IReadOnlyCollection<PeerContext> Peers => _peers.Values.ToList();

    /// <summary>When true, new unpaired phones get paired by confirming the code, without the token.</summary>
    public bool PairingWindowOpen { get; set; }

    public event Action<PairingRequest>? PairingRequested;
    public event Action<PairingRequest>? PairingFinished;
    public event Action<PeerContext>? PeerConnected;
    public event Action<PeerContext>? PeerDisconnected;
    public event Action<PairingInvite>? InviteChanged;

    /// <summary>
    /// Joins the module capability ids in module order, so modules "clip" and "webcam" give
    /// "clip,webcam". The result is logged and sent in the mDNS TXT record.
    /// </summary>
    public string CapsCsv => string.Join(",", _options.Modules.Select(m => m.CapabilityId));

    /// <summary>
    /// Tries ports from BasePort up to BasePort+PortCount-1 in order. For example, BasePort 5000
    /// and PortCount 3 try 5000, 5001 and 5002 and keep the first that binds. Only a
    /// SocketException moves on to the next port; if none bind, an IOException wraps the last
    /// error. The returned task is already complete because the accept loop runs in the background.
    /// </summary>
    public Task StartAsync()
    {
        Exception? lastError = null;
        for (int i = 0; i < _options.PortCount; i++)
        {
            int port = _options.BasePort + i;
            try
            {
                TcpListener l;
                if (_options.LoopbackOnly)
                {
                    l = new TcpListener(IPAddress.Loopback, port);
                }
                else
                {
                    // DualMode lets this IPv6-any socket accept IPv4 clients as well.
                    l = new TcpListener(IPAddress.IPv6Any, port);
                    l.Server.DualMode = true; // also v4
                }
                // Exclusive use makes an occupied port fail to bind, so the loop moves on instead
                // of sharing the port.
                l.ExclusiveAddressUse = true;
                l.Start(32);
                _listener = l;
                // Reads back the port actually bound, which the invite and mDNS record then
                // publish.
                Port = ((IPEndPoint)l.LocalEndpoint).Port;
                break;
            }
            catch (SocketException ex) { lastError = ex; }
        }
        if (_listener is null)
            throw new IOException($"No free port in {_options.BasePort}-{_options.BasePort + _options.PortCount - 1}", lastError);

        PhoneLinkLog.Info($"Listening on {Port} as {_options.PcName} ({_options.Identity.ShortId}), caps={CapsCsv}");

        // An mDNS failure is only logged, so the host keeps listening without advertising.
        if (_options.AdvertiseMdns)
        {
            try
            {
                _mdns = new MdnsAdvertiser();
                _mdns.Start(_options.PcName, Port, new Dictionary<string, string>
                {
                    ["id"] = _options.Identity.ShortId,
                    ["name"] = _options.PcName,
                    ["v"] = "1",
                    ["caps"] = CapsCsv,
                });
            }
            catch (Exception ex) { PhoneLinkLog.Error("mDNS advertise failed", ex); }
        }

        // Fire-and-forget: StartAsync returns at once and the loop stops when _cts is cancelled.
        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    /// <summary>Current pairing invite (renewed transparently when expired).</summary>
    public PairingInvite CurrentInvite
    {
        get
        {
            lock (_inviteGate)
            {
                // Creates the invite lazily or replaces an expired one on read. Unlike
                // RenewInvite, this path does not raise InviteChanged.
                if (_invite is null || _invite.Expires < DateTimeOffset.UtcNow)
                    NewInviteLocked();
                return _invite!;
            }
        }
    }

    public PairingInvite RenewInvite()
    {
        PairingInvite invite;
        lock (_inviteGate) invite = NewInviteLocked();
        // Raised after the lock is released, so handlers never run while _inviteGate is held.
        InviteChanged?.Invoke(invite);
        return invite;
    }

    private PairingInvite NewInviteLocked()
    {
        IPAddress? ip = PairingInvite.BestLocalAddress();
        string host = ip?.ToString() ?? "127.0.0.1";
        _invite = new PairingInvite(
            host, Port, _options.Identity.Fingerprint,
            Base64Url.Encode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)),
            _options.PcName,
            DateTimeOffset.UtcNow + _options.InviteLifetime);
        return _invite;
    }

    /// <summary>
    /// Succeeds only if the token matches the current, unexpired invite, compared in fixed time. On
    /// success the invite is replaced at once, so the same token fails the next time. A wrong token
    /// leaves the invite unchanged.
    /// </summary>
    private bool TryConsumeToken(string token)
    {
        bool ok;
        lock (_inviteGate)
        {
            ok = _invite is not null
                && _invite.Expires >= DateTimeOffset.UtcNow
                && PhoneLinkCrypto.FixedTimeEquals(_invite.Token, token);
            if (ok) NewInviteLocked(); // single use
        }
        if (ok) InviteChanged?.Invoke(_invite!);
        return ok;
    }

    /// <summary>
    /// Ends the live session only; the pin remains, so the phone can reconnect without pairing.
    /// </summary>
    public void Disconnect(string fingerprint)
    {
        if (_peers.TryGetValue(fingerprint, out var p)) p.Disconnect();
    }

    /// <summary>
    /// Removing the pin first means a reconnect is treated as unpaired, and data channels from this
    /// phone are refused.
    /// </summary>
    public void Unpair(string fingerprint)
    {
        _options.Pins.Unpin(fingerprint);
        Disconnect(fingerprint);
    }

    /// <summary>
    /// An accept SocketException is logged and the loop goes on; cancellation or a stopped listener
    /// ends it. Each client is handled in its own task, so a slow TLS handshake does not hold up
    /// further accepts.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex) { PhoneLinkLog.Warn("accept: " + ex.Message); continue; }

            _ = Task.Run(() => HandleConnectionAsync(tcp, ct));
        }
    }

    private async Task HandleConnectionAsync(TcpClient tcp, CancellationToken ct)
    {
        var remote = tcp.Client.RemoteEndPoint;
        LinkConnection conn;
        // A TLS failure is logged at debug level and the connection is dropped before any
        // LinkConnection exists.
        try { conn = await Tls.AcceptAsync(tcp, _options.Identity, ct).ConfigureAwait(false); }
        catch (Exception ex) { PhoneLinkLog.Debug($"TLS failed from {remote}: {ex.GetType().Name} {ex.Message}"); return; }

        try
        {
            Frame? first;
            using (var firstCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The first frame must arrive within 10 seconds. A timeout surfaces as
                // OperationCanceledException and is swallowed below.
                firstCts.CancelAfter(TimeSpan.FromSeconds(10));
                first = await conn.ReadAsync(firstCts.Token).ConfigureAwait(false);
            }
            // A closed stream (null), or any frame other than JSON on the control channel, ends
            // the connection here.
            if (first is not { Channel: Channels.Control, Type: FrameType.Json }) { PhoneLinkLog.Warn($"Bad first frame from {remote}"); return; }
            var msg = LinkConnection.ParseJson(first.Value.Payload);
            switch (LinkConnection.TypeOf(msg))
            {
                case "hello":
                    await RunControlAsync(conn, msg, ct).ConfigureAwait(false);
                    break;
                case "open":
                    await RunDataChannelAsync(conn, msg, ct).ConfigureAwait(false);
                    break;
                default:
                    PhoneLinkLog.Warn($"Unexpected first message from {remote}");
                    break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { PhoneLinkLog.Error($"Connection {remote}", ex); }
        finally { await conn.DisposeAsync().ConfigureAwait(false); }
    }

    private async Task RunControlAsync(LinkConnection conn, JsonElement hello, CancellationToken ct)
    {
        // A missing or non-numeric "proto" counts as 0 and is refused; only version 1 is served.
        int proto = hello.TryGetProperty("proto", out var pv) && pv.ValueKind == JsonValueKind.Number ? pv.GetInt32() : 0;
        if (proto != 1)
        {
            PhoneLinkLog.Warn($"Unsupported proto {proto}");
            return;
        }
        byte[] phoneNonce;
        // The phone nonce must be base64url decoding to exactly 16 bytes, because it feeds the SAS
        // computation.
        try { phoneNonce = Base64Url.Decode(hello.GetProperty("nonce").GetString() ?? ""); }
        catch (Exception) { PhoneLinkLog.Warn("hello without valid nonce"); return; }
        if (phoneNonce.Length != 16) { PhoneLinkLog.Warn("nonce must be 16 bytes"); return; }

        var fp = conn.RemoteFingerprint;
        var pcNonce = PhoneLinkCrypto.NewNonce();
        // A pinned phone counts as paired unless its hello has "paired": false. A missing or other
        // value keeps it paired, and an unpinned phone always goes through pairing.
        bool paired = _options.Pins.IsPinned(fp) && (!hello.TryGetProperty("paired", out var pe) || pe.ValueKind != JsonValueKind.False);
        if (!paired && _options.Pins.IsPinned(fp))
            PhoneLinkLog.Info("Phone forgot this PC; pairing again");

        // ToDictionary throws if two modules share a capability id. Extra caps use TryAdd, so a
        // module's own id wins over an extra cap with the same key.
        var caps = _options.Modules.ToDictionary(m => m.CapabilityId, m => m.ProtocolVersion);
        foreach (var extra in _options.Modules.OfType<IPhoneLinkExtraCaps>().SelectMany(m => m.ExtraCaps))
            caps.TryAdd(extra.Key, extra.Value);
        await conn.SendJsonAsync(new
        {
            type = "hello", proto = 1,
            pc = new { name = _options.PcName, id = _options.Identity.ShortId },
            caps,
            nonce = Base64Url.Encode(pcNonce),
            paired,
        }, Channels.Control, ct).ConfigureAwait(false);

        // linkCts sets the peer's lifetime. It feeds keep-alive and the PeerContext, and it is
        // cancelled on failed pairing or when the session loop exits.
        using var linkCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Not awaited; keep-alive runs until linkCts is cancelled.
        conn.RunKeepAliveAsync(linkCts.Token);
        PeerContext peer = new(conn, hello, linkCts.Token);

        if (!paired)
        {
            // Channel binding: both sides see (pcCert, phoneCert, pcNonce, phoneNonce)
            var sas = PhoneLinkCrypto.ComputeSas(_options.Identity.CertDer, conn.RemoteCertDer, pcNonce, phoneNonce);
            if (!await RunPairingAsync(conn, peer, sas, linkCts.Token).ConfigureAwait(false))
            {
                linkCts.Cancel(); // result already sent
                return;
            }
        }
        else
        {
            // A known phone updates its pin record via Touch with the name from this hello.
            _options.Pins.Touch(fp, peer.Name);
        }

        // The peer is registered only after pairing succeeds. Any previous session for the same
        // fingerprint is removed and disconnected first, so data channels attach to the newest
        // session.
        if (_peers.TryRemove(fp, out var previous)) previous.Disconnect();
        _peers[fp] = peer;
        PhoneLinkLog.Info($"Peer connected {peer}");

        try
        {
            PeerConnected?.Invoke(peer);
            // Only modules whose capability the phone declared get OnPeerConnected. One module
            // throwing does not stop the others.
            foreach (var m in _options.Modules.Where(m => peer.HasCap(m.CapabilityId)))
            {
                try { await m.OnPeerConnectedAsync(peer, peer.Token).ConfigureAwait(false); }
                catch (Exception ex) { PhoneLinkLog.Error(m.CapabilityId + ".OnPeerConnected", ex); }
            }

            while (!peer.Token.IsCancellationRequested)
            {
                // Null means the phone closed the stream, which ends the session; non-JSON frames
                // are skipped.
                Frame? f = await conn.ReadAsync(peer.Token).ConfigureAwait(false);
                if (f is null) break;
                if (f.Value.Type != FrameType.Json) continue;

                JsonElement m;
                try { m = LinkConnection.ParseJson(f.Value.Payload); }
                catch (JsonException) { PhoneLinkLog.Warn("Bad JSON from " + peer); continue; }

                var t = LinkConnection.TypeOf(m);
                if (t is null) continue;
                // Each typed message goes to peer-level subscribers first, then to at most one
                // module.
                peer.RaiseMessage(t, m);

                // The capability is the text before the first dot, so "clip.set" routes to "clip".
                // With no dot, or a dot at index 0, the whole type is used.
                int dot = t.IndexOf('.');
                string cap = dot > 0 ? t[..dot] : t;
                // Only the first module with that id receives the message, and only if it
                // implements IPhoneLinkMessageHandler. Its non-cancellation errors are logged and
                // the loop continues.
                if (_options.Modules.FirstOrDefault(x => x.CapabilityId == cap) is IPhoneLinkMessageHandler h)
                {
                    try { await h.OnMessageAsync(peer, t, m, peer.Token).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { PhoneLinkLog.Error(cap + " message " + t, ex); }
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            linkCts.Cancel();
            peer.Disconnect();
            // Removes the entry only if it still maps to this peer, so a newer session that
            // replaced it stays registered.
            _peers.TryRemove(new KeyValuePair<string, PeerContext>(fp, peer));
            // Every module is notified, not only those whose capability the peer declared.
            foreach (var m in _options.Modules)
            {
                try { m.OnPeerDisconnected(peer); }
                catch (Exception ex) { PhoneLinkLog.Error(m.CapabilityId + ".OnPeerDisconnected", ex); }
            }
            PhoneLinkLog.Info($"Peer disconnected {peer}");
            PeerDisconnected?.Invoke(peer);
        }
    }

    /// <summary>
    /// Returns true when the peer is now paired (either via the token flow or because
    /// pairing mode is open). The first confirm, token or cancel message decides the outcome.
    /// </summary>
    private async Task<bool> RunPairingAsync(LinkConnection conn, PeerContext peer, string sas, CancellationToken ct)
    {
        // The request carries the SAS for the PC user to compare. Its CancelToken lets the PC side
        // abort pairing.
        var req = new PairingRequest(sas, peer.Name, peer.Model, peer.Id);
        PhoneLinkLog.Info("Pairing request from " + peer.Name);
        PairingRequested?.Invoke(req);

        // Records the outcome and sends the reply best-effort, ignoring IOException. On Paired it
        // pins the phone with peer.Id as fingerprint, then raises PairingFinished.
        async Task<bool> Finish(PairingOutcome outcome, object? reply)
        {
            req.Outcome = outcome;
            if (reply is not null)
            {
                try { await conn.SendJsonAsync(reply).ConfigureAwait(false); }
                catch (IOException) { }
            }
            if (outcome == PairingOutcome.Paired)
                _options.Pins.Pin(new PinnedDevice { Fingerprint = peer.Id, Name = peer.Name, Model = peer.Model, App = peer.App });
            PhoneLinkLog.Info($"Pairing {outcome} for {peer.Name}");
            PairingFinished?.Invoke(req);
            // Give the phone a moment to read the reply before the connection goes.
            if (outcome != PairingOutcome.Paired)
                await Task.Delay(200).ConfigureAwait(false);
            return outcome == PairingOutcome.Paired;
        }

        // "stop" completes when the connection is cancelled, the PC cancels the request, or
        // PairingTimeout elapses.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, req.CancelToken);
        cts.CancelAfter(_options.PairingTimeout);
        Task stop = Task.Delay(Timeout.Infinite, cts.Token);
        try
        {
            while (true)
            {
                // The read observes only ct. Timeout and PC-side cancel are caught by racing the
                // read against "stop", whose win throws into the handler below.
                var readTask = conn.ReadAsync(ct).AsTask();
                if (await Task.WhenAny(readTask, stop).ConfigureAwait(false) == stop)
                    throw new OperationCanceledException();
                Frame? read = await readTask.ConfigureAwait(false);
                if (read is null)
                    return await Finish(PairingOutcome.Disconnected, null).ConfigureAwait(false);
                // Non-JSON frames, frames on other channels, unparseable JSON and unknown types
                // are skipped, and the loop keeps waiting.
                if (read is not { Type: FrameType.Json, Channel: Channels.Control } f)
                    continue;

                JsonElement m;
                try { m = LinkConnection.ParseJson(f.Payload); } catch (JsonException) { continue; }
                switch (LinkConnection.TypeOf(m))
                {
                    case "pair.confirm":
                        // A code confirmation pairs only while PairingWindowOpen is true at that
                        // moment; otherwise it is rejected.
                        return PairingWindowOpen
                            ? await Finish(PairingOutcome.Paired, new { type = "pair.ok" }).ConfigureAwait(false)
                            : await Finish(PairingOutcome.Rejected, new { type = "pair.fail", reason = "rejected" }).ConfigureAwait(false);
                    case "pair.token":
                        string token = m.TryGetProperty("token", out var tv) && tv.ValueKind == JsonValueKind.String ? tv.GetString()! : "";
                        return TryConsumeToken(token)
                            ? await Finish(PairingOutcome.Paired, new { type = "pair.ok" }).ConfigureAwait(false)
                            : await Finish(PairingOutcome.TokenRejected, new { type = "pair.fail", reason = "token" }).ConfigureAwait(false);
                    case "pair.cancel":
                        // A cancel from the phone is answered with reason "mismatch".
                        return await Finish(PairingOutcome.CancelledByPhone, new { type = "pair.fail", reason = "mismatch" }).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Order matters here. A cancelled connection is checked first and gets no reply; then
            // a PC-side cancel; anything else is a timeout. Both of the latter send reason
            // "rejected".
            if (ct.IsCancellationRequested)
                return await Finish(PairingOutcome.Disconnected, null).ConfigureAwait(false);
            if (req.CancelToken.IsCancellationRequested)
                return await Finish(PairingOutcome.CancelledOnPc, new { type = "pair.fail", reason = "rejected" }).ConfigureAwait(false);
            return await Finish(PairingOutcome.TimedOut, new { type = "pair.fail", reason = "rejected" }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Data channels require a pinned fingerprint and a registered control session, and they live
    /// no longer than that session.
    /// </summary>
    private async Task RunDataChannelAsync(LinkConnection conn, JsonElement open, CancellationToken ct)
    {
        string fp = conn.RemoteFingerprint;
        string ch = open.TryGetProperty("ch", out var cv) && cv.ValueKind == JsonValueKind.String ? cv.GetString()! : "";
        string? session = open.TryGetProperty("session", out var sv) && sv.ValueKind == JsonValueKind.String ? sv.GetString() : null;

        if (!_options.Pins.IsPinned(fp)) { PhoneLinkLog.Warn($"open {ch} from unpinned peer refused"); return; }

        // The control connection may still be handshaking when a data channel races ahead.
        PeerContext? peer = null;
        // Polls up to 30 times at 100 ms, waiting about 3 seconds for the control session to
        // register.
        for (int i = 0; i < 30 && !_peers.TryGetValue(fp, out peer); i++)
            await Task.Delay(100, ct).ConfigureAwait(false);
        if (peer is null) { PhoneLinkLog.Warn($"open {ch} without a control connection"); return; }

        // Uses the same prefix rule as control messages, so "webcam.video" is served by the
        // "webcam" module.
        int dot = ch.IndexOf('.');
        string cap = dot > 0 ? ch[..dot] : ch;
        var module = _options.Modules.FirstOrDefault(m => m.CapabilityId == cap);
        if (module is null) { PhoneLinkLog.Warn($"No module for channel {ch}"); return; }

        // "webcam.video" always gets Channels.WebcamVideo. Other channels use a numeric "id" cast
        // to byte, and fall back to Channels.WebcamAudio when there is none.
        byte streamId = ch == "webcam.video" ? Channels.WebcamVideo
            : open.TryGetProperty("id", out var idv) && idv.ValueKind == JsonValueKind.Number ? (byte)idv.GetInt32()
            : Channels.WebcamAudio;
        LinkChannel channel = new(peer, conn, ch, session, streamId);
        peer.AddChannel(channel);
        // The module handler is cancelled when either the host shuts down or the peer session
        // ends.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, peer.Token);
        try
        {
            PhoneLinkLog.Info($"Channel {ch} opened by {peer}");
            await module.OnChannelAsync(peer, channel, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { PhoneLinkLog.Error(ch + " channel", ex); }
        finally
        {
            // The channel is detached from the peer and closed whether the module returned, threw
            // or was cancelled.
            peer.RemoveChannel(channel);
            channel.Close();
            PhoneLinkLog.Info($"Channel {ch} closed for {peer}");
        }
    }

    /// <summary>
    /// Cancels the accept loop and all connection tokens, stops the listener (ignoring errors) and
    /// mDNS, disconnects every peer, then waits 50 ms before returning.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _mdns?.Dispose();
        foreach (var p in _peers.Values) p.Disconnect();
        await Task.Delay(50).ConfigureAwait(false);
    }
}
