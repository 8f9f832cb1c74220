using System.Net.Sockets;
using System.Text.Json;
using CamDock.Host.Webcam;
using PhoneLink.Core;
using Xunit;
using static CamDock.Tests.TestPhone;

namespace CamDock.Tests;

public class WebcamTests
{
    /// <summary>A host whose modules hold a WebcamModule, as the program's service joins them, and a pinned phone.</summary>
    static async Task<(PhoneLinkHost Host, WebcamModule Webcam, TestPhone Phone, JsonElement Reply, FrameRingWriter Ring)> LinkAsync(MicStream? mic = null)
    {
        var id = DeviceIdentity.CreateEphemeral("Phone");
        var ring = new FrameRingWriter();
        var webcam = new WebcamModule(ring) { Mic = mic };
        var host = await StartHostAsync(Pinned(id), [webcam]);
        var phone = await ConnectAsync(host, id);
        var reply = (await phone.HelloAsync(paired: true))!.Value;
        // The peer is listed only after the host has handled the hello.
        await Until(() => host.Peers.Count == 1, "the phone's session");
        return (host, webcam, phone, reply, ring);
    }

    static Task StateAsync(TestPhone phone, string state, bool mic = false) =>
        phone.SendAsync(new { type = "webcam.state", state, w = 1280, h = 720, fps = 30, session = "s1", mirror = true, mic });

    [Fact]
    public async Task WebcamState_PicksActivePhone_AndCommandsReachIt()
    {
        var (host, webcam, phone, _, ring) = await LinkAsync();
        await using var _h = host;
        await using var _p = phone;

        await StateAsync(phone, "live", mic: true);
        await Until(() => webcam.ActivePeer is not null, "the active phone");
        var st = webcam.StateOf(webcam.ActivePeer!)!;
        Assert.Equal(("live", 1280, 720, 30, "s1", true, true), (st.State, st.Width, st.Height, st.Fps, st.Session, st.Mirror, st.Mic));
        // A live state message alone does not put the ring in Live.
        Assert.NotEqual(RingHostState.Live, ring.State);

        await StateAsync(phone, "paused");
        await Until(() => ring.State == RingHostState.Paused, "the paused ring");

        await StateAsync(phone, "live");
        await Until(() => webcam.StateOf(webcam.ActivePeer!)!.State == "live", "live again");
        // Pausing from the PC sets the ring to Paused at once and also sends a pause command to
        // the phone.
        await webcam.SetPcPausedAsync(true);
        Assert.Equal(RingHostState.Paused, ring.State);
        var cmd = (await phone.ReadJsonAsync())!.Value;
        Assert.Equal(("webcam.cmd", "pause"), (LinkConnection.TypeOf(cmd), cmd.GetProperty("cmd").GetString()));

        await webcam.SendCommandAsync("zoom", 2.0);
        cmd = (await phone.ReadJsonAsync())!.Value;
        Assert.Equal(("zoom", 2.0), (cmd.GetProperty("cmd").GetString(), cmd.GetProperty("value").GetDouble()));
    }

    [Fact]
    public async Task PhoneMic_IsServedAsWav_AndAnUnsupportedFormatIsNotPushed()
    {
        // The mic server must start here; if its port is in use, the test fails at this point.
        using var mic = MicStream.TryStart();
        Assert.NotNull(mic);
        var (host, webcam, phone, reply, _) = await LinkAsync(mic);
        await using var _h = host;
        await using var _p = phone;
        // With a mic attached, the hello reply also lists "mic" at version 1.
        Assert.Equal(1, reply.GetProperty("caps").GetProperty("mic").GetInt32());
        await StateAsync(phone, "live", mic: true);
        await Until(() => webcam.ActivePeer is not null, "the active phone");

        using var http = new TcpClient();
        await http.ConnectAsync(new Uri(MicStream.Url).Host, MicStream.Port);
        var s = http.GetStream();
        s.ReadTimeout = 5000;
        await s.WriteAsync("GET /mic.wav HTTP/1.0\r\n\r\n"u8.ToArray());
        var head = new List<byte>();
        while (!System.Text.Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n")) head.Add((byte)s.ReadByte());
        Assert.StartsWith("HTTP/1.0 200 OK", System.Text.Encoding.ASCII.GetString(head.ToArray()));
        var wav = new byte[44];
        // The stream starts with a fixed 44-byte WAV header.
        s.ReadExactly(wav);
        Assert.Equal(MicStream.WavHeader(), wav);
        await Until(() => mic.Clients == 1, "the player");

        await using var audio = await phone.OpenChannelAsync("webcam.audio", "s1");
        // Eight zero bytes come ahead of 960 bytes of fill.
        byte[] Frame(byte fill) => [.. new byte[8], .. Enumerable.Repeat(fill, 960)];
        // The opus frame must never reach the player; the pcm_s16le frames after it must.
        await audio.SendAsync(2, FrameType.AudioConfig, """{"codec":"opus","rate":48000,"channels":1}"""u8.ToArray());
        await audio.SendAsync(2, FrameType.AudioFrame, Frame(0x11));
        await audio.SendAsync(2, FrameType.AudioConfig, """{"codec":"pcm_s16le","rate":48000,"channels":1}"""u8.ToArray());
        for (int i = 0; i < 4; i++) await audio.SendAsync(2, FrameType.AudioFrame, Frame(0x22));

        // The loop reads 960-byte blocks and counts a run of blocks that are all 0x22. It is done
        // once four frames are seen in a row: 4 × 960 = 3840. Any other block resets the run.
        int run = 0;
        var block = new byte[960];
        for (int blocks = 0; run < 3840; blocks++)
        {
            // 500 blocks of 960 bytes is 480000 bytes. At 48000 Hz mono 16-bit, or 96000 bytes a
            // second, that is 5 s.
            Assert.True(blocks < 500, "the samples did not arrive within 5 s of stream");
            s.ReadExactly(block);
            Assert.DoesNotContain((byte)0x11, block);
            run = block.All(b => b == 0x22) ? run + 960 : 0;
        }
    }

    [Fact]
    public async Task VideoChannel_OfAnotherSession_IsClosedUnread()
    {
        var (host, _, phone, _, _) = await LinkAsync();
        await using var _h = host;
        await using var _p = phone;
        var lines = new List<string>();
        // The log is filled under a lock, because lines can arrive from other threads.
        Action<string> log = l => { lock (lines) lines.Add(l); };
        PhoneLinkLog.Line += log;
        try
        {
            await StateAsync(phone, "live");
            // This keeps reading so the host's pings are answered.
            _ = phone.ReadJsonAsync();
            // The wait lets the host record session s1 before the channel opens.
            await Task.Delay(200);
            // Session s2 does not match the s1 of the last webcam.state.
            await using var video = await phone.OpenChannelAsync("webcam.video", "s2");
            Assert.Null(await video.ReadAsync(Timeout(5)));
            lock (lines) Assert.Contains(lines, l => l.Contains("video session s2 does not match webcam.state session s1"));
        }
        finally { PhoneLinkLog.Line -= log; }
    }
}
