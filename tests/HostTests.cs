using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PhoneLink.Core;
using Xunit;
using static CamDock.Tests.TestPhone;

namespace CamDock.Tests;

public class HostTests
{
    /// <summary>A module that records what the host hands it.</summary>
    sealed class RecordingModule : IPhoneLinkModule, IPhoneLinkMessageHandler
    {
        public string CapabilityId => "cap";
        public int ProtocolVersion => 3;
        /// <summary>
        /// TrySetResult keeps the first value and ignores later ones.
        /// </summary>
        public TaskCompletionSource<PeerContext> Connected { get; } = new();
        public TaskCompletionSource<string> Message { get; } = new();
        public TaskCompletionSource<(string Name, string? Session, List<byte[]> Frames)> Channel { get; } = new();

        public Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct) { Connected.TrySetResult(peer); return Task.CompletedTask; }
        public Task OnMessageAsync(PeerContext peer, string type, JsonElement message, CancellationToken ct)
        {
            // This expects an integer "x" property; the test that sends a message sends x = 7.
            Message.TrySetResult(type + ":" + message.GetProperty("x").GetInt32());
            return Task.CompletedTask;
        }
        public async Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct)
        {
            List<byte[]> frames = [];
            while (await channel.ReadAsync(ct) is { } f) frames.Add(f.Payload.ToArray());
            Channel.TrySetResult((channel.Name, channel.Session, frames));
        }
        public void OnPeerDisconnected(PeerContext peer) { }
    }

    [Fact]
    public async Task Start_TakesFirstFreePortOfTheRange_AndThrowsWhenNoneIsFree()
    {
        // The first port of the range is held by a listener. A host given two ports must then take
        // the second one, and a host given only the first port must fail.
        int basePort = FreePort();
        var taken = new TcpListener(IPAddress.Loopback, basePort);
        taken.Start();
        try
        {
            var options = (int count) => new PhoneLinkHostOptions
            {
                Identity = DeviceIdentity.CreateEphemeral("PC"), Pins = new PinStore(null!),
                BasePort = basePort, PortCount = count, LoopbackOnly = true, AdvertiseMdns = false,
            };
            await using var host = new PhoneLinkHost(options(2));
            await host.StartAsync();
            Assert.Equal(basePort + 1, host.Port);
            Assert.True(host.IsListening);

            // Its single port is the one the listener holds.
            await using var full = new PhoneLinkHost(options(1));
            await Assert.ThrowsAsync<IOException>(full.StartAsync);
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public async Task PairByCode_WithWindowOpen_PinsThePhoneAndShowsTheSameCode()
    {
        var pins = new PinStore(null!);
        await using var host = await StartHostAsync(pins);
        // Without an open window, a pair.confirm is rejected, as the WindowClosed case below
        // shows.
        host.PairingWindowOpen = true;
        var requested = new TaskCompletionSource<PairingRequest>();
        var finished = new TaskCompletionSource<PairingRequest>();
        host.PairingRequested += r => requested.TrySetResult(r);
        host.PairingFinished += r => finished.TrySetResult(r);

        await using var phone = await ConnectAsync(host);
        var reply = (await phone.HelloAsync(paired: false))!.Value;
        Assert.False(reply.GetProperty("paired").GetBoolean());
        var pcNonce = Base64Url.Decode(reply.GetProperty("nonce").GetString()!);
        // The code is derived from both certificates and both nonces, so the PC shows exactly what
        // the phone computes.
        string sas = PhoneLinkCrypto.ComputeSas(phone.Conn.RemoteCertDer, phone.Identity.CertDer, pcNonce, phone.Nonce);
        Assert.Equal(PhoneLinkCrypto.FormatSas(sas), (await requested.Task.WaitAsync(Timeout(5))).DisplayCode);

        await phone.SendAsync(new { type = "pair.confirm" });
        Assert.Equal("pair.ok", LinkConnection.TypeOf((await phone.ReadJsonAsync())!.Value));
        Assert.Equal(PairingOutcome.Paired, (await finished.Task.WaitAsync(Timeout(5))).Outcome);
        Assert.Equal("Pixel", pins.Get(phone.Identity.Fingerprint)?.Name);
        // The peer is listed some time after pair.ok, so the test polls for it.
        await Until(() => host.Peers.Count == 1, "the paired phone to be listed");
    }

    public enum Ending { WindowClosed, PhoneCancels, PcCancels, Timeout, LinkLost }

    [Theory]
    [InlineData(Ending.WindowClosed, PairingOutcome.Rejected, "rejected")]
    [InlineData(Ending.PhoneCancels, PairingOutcome.CancelledByPhone, "mismatch")]
    [InlineData(Ending.PcCancels, PairingOutcome.CancelledOnPc, "rejected")]
    [InlineData(Ending.Timeout, PairingOutcome.TimedOut, "rejected")]
    [InlineData(Ending.LinkLost, PairingOutcome.Disconnected, null)]
    public async Task PairByCode_EndsWithoutPin(Ending ending, PairingOutcome outcome, string? reason)
    {
        var pins = new PinStore(null!);
        // Only the timeout case gets a window short enough to run out; the others get 30 s, so
        // they always end another way.
        await using var host = await StartHostAsync(pins, pairingTimeout: TimeSpan.FromMilliseconds(ending == Ending.Timeout ? 300 : 30_000));
        var finished = new TaskCompletionSource<PairingRequest>();
        host.PairingFinished += r => finished.TrySetResult(r);
        // The PC side cancels from inside the request handler.
        if (ending == Ending.PcCancels) host.PairingRequested += r => r.Cancel();

        await using var phone = await ConnectAsync(host);
        await phone.HelloAsync(paired: false);
        if (ending == Ending.WindowClosed) await phone.SendAsync(new { type = "pair.confirm" });
        if (ending == Ending.PhoneCancels) await phone.SendAsync(new { type = "pair.cancel" });
        // A lost link sends no pair.fail, so the expected reason is not checked.
        if (ending == Ending.LinkLost) phone.Conn.Abort();
        else
        {
            var fail = (await phone.ReadJsonAsync())!.Value;
            Assert.Equal("pair.fail", LinkConnection.TypeOf(fail));
            Assert.Equal(reason, fail.GetProperty("reason").GetString());
        }
        Assert.Equal(outcome, (await finished.Task.WaitAsync(Timeout(5))).Outcome);
        Assert.Empty(pins.All);
    }

    [Fact]
    public async Task PairByInvite_TokenPairsOnce_AndUriCarriesWhereToConnect()
    {
        var pins = new PinStore(null!);
        await using var host = await StartHostAsync(pins);
        // The invite URI carries the host, port, fingerprint, token and PC name needed to connect
        // and pair.
        var invite = host.CurrentInvite;
        Assert.StartsWith("phonelink://pair?host=", invite.Uri);
        Assert.Contains($"&port={host.Port}&fp={Uri.EscapeDataString(host.Identity.Fingerprint)}&token={Uri.EscapeDataString(invite.Token)}&name=Desk%20PC", invite.Uri);

        await using var phone = await ConnectAsync(host);
        await phone.HelloAsync(paired: false);
        await phone.SendAsync(new { type = "pair.token", token = invite.Token });
        Assert.Equal("pair.ok", LinkConnection.TypeOf((await phone.ReadJsonAsync())!.Value));
        await Until(() => pins.IsPinned(phone.Identity.Fingerprint), "the pin");
        // A used token is replaced, so it cannot pair a second phone.
        Assert.NotEqual(invite.Token, host.CurrentInvite.Token);

        var finished = new TaskCompletionSource<PairingRequest>();
        host.PairingFinished += r => finished.TrySetResult(r);
        await using var other = await ConnectAsync(host);
        await other.HelloAsync(paired: false);
        await other.SendAsync(new { type = "pair.token", token = invite.Token });
        var fail = (await other.ReadJsonAsync())!.Value;
        Assert.Equal("token", fail.GetProperty("reason").GetString());
        Assert.Equal(PairingOutcome.TokenRejected, (await finished.Task.WaitAsync(Timeout(5))).Outcome);
        Assert.False(pins.IsPinned(other.Identity.Fingerprint));
    }

    [Fact]
    public async Task PinnedPhone_SkipsPairing_ReachesItsModule_AndUnpairDropsIt()
    {
        var id = DeviceIdentity.CreateEphemeral("Phone");
        var pins = Pinned(id);
        var module = new RecordingModule();
        await using var host = await StartHostAsync(pins, [module]);
        var gone = new TaskCompletionSource<PeerContext>();
        host.PeerDisconnected += p => gone.TrySetResult(p);

        await using var phone = await ConnectAsync(host, id);
        // The reply echoes each module the phone also names, with the module's version (3 here).
        var reply = (await phone.HelloAsync(paired: true, caps: "cap"))!.Value;
        Assert.True(reply.GetProperty("paired").GetBoolean());
        Assert.Equal(3, reply.GetProperty("caps").GetProperty("cap").GetInt32());
        var peer = await module.Connected.Task.WaitAsync(Timeout(5));
        // The loopback connection is reported as USB.
        Assert.Equal((id.Fingerprint, "Pixel", LinkTransport.Usb), (peer.Id, peer.Name, peer.Transport));

        await phone.SendAsync(new { type = "cap.something", x = 7 });
        var reading = phone.ReadJsonAsync(); // answers the host's pings meanwhile
        Assert.Equal("cap.something:7", await module.Message.Task.WaitAsync(Timeout(5)));
        // RttMicros stays below zero until the first ping is answered.
        await Until(() => peer.RttMicros >= 0, "a keep-alive round trip");

        host.Unpair(id.Fingerprint);
        // Unpairing closes the link, so the phone's pending read ends with null.
        Assert.Null(await reading);
        Assert.Same(peer, await gone.Task.WaitAsync(Timeout(5)));
        Assert.Empty(host.Peers);
        Assert.False(pins.IsPinned(id.Fingerprint));
    }

    [Fact]
    public async Task SilentLink_IsDropped()
    {
        var id = DeviceIdentity.CreateEphemeral("Phone");
        await using var host = await StartHostAsync(Pinned(id));
        var gone = new TaskCompletionSource<PeerContext>();
        host.PeerDisconnected += p => gone.TrySetResult(p);
        await using var phone = await ConnectAsync(host, id);
        await phone.HelloAsync(paired: true); // then reads nothing, so no pong comes back
        // The host gets up to 12 s to give up on the unanswered pings.
        await gone.Task.WaitAsync(Timeout(12));
        Assert.Empty(host.Peers);
    }

    [Theory]
    [InlineData(2, null)]
    [InlineData(1, "c2hvcnQ")]
    public async Task Hello_WithOtherProtoOrBadNonce_GetsNoReply(int proto, string? nonce)
    {
        var id = DeviceIdentity.CreateEphemeral("Phone");
        await using var host = await StartHostAsync(Pinned(id));
        await using var phone = await ConnectAsync(host, id);
        Assert.Null(await phone.HelloAsync(paired: true, proto, nonce));
        Assert.Empty(host.Peers);
    }

    [Fact]
    public async Task DataChannel_FromPinnedPhone_ReachesModuleWithItsFrames()
    {
        var id = DeviceIdentity.CreateEphemeral("Phone");
        var module = new RecordingModule();
        await using var host = await StartHostAsync(Pinned(id), [module]);
        await using var phone = await ConnectAsync(host, id);
        await phone.HelloAsync(paired: true, caps: "cap");
        // This keeps reading so that the host's pings are answered while the channel runs.
        _ = phone.ReadJsonAsync();

        await using var ch = await phone.OpenChannelAsync("cap.data", "s1");
        await ch.SendAsync(2, FrameType.AudioFrame, new byte[] { 1, 2, 3 });
        await ch.SendAsync(2, FrameType.AudioFrame, new byte[] { 4 });
        // The wait gives the frames time to cross before Abort ends the channel. Only the
        // channel's end makes the module report.
        await Task.Delay(200);
        ch.Abort();
        var (name, session, frames) = await module.Channel.Task.WaitAsync(Timeout(5));
        Assert.Equal(("cap.data", "s1"), (name, session));
        Assert.Equal([[1, 2, 3], [4]], frames);
    }

    [Fact]
    public async Task DataChannel_FromUnpinnedPhone_IsRefused()
    {
        var module = new RecordingModule();
        await using var host = await StartHostAsync(new PinStore(null!), [module]);
        await using var phone = await ConnectAsync(host);
        await using var ch = await phone.OpenChannelAsync("cap.data", "s1");
        // The host closes the channel of a phone that is not pinned without reading from it.
        Assert.Null(await ch.ReadAsync(Timeout(5)));
        Assert.False(module.Channel.Task.IsCompleted);
    }
}
