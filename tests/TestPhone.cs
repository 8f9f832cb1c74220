using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PhoneLink.Core;

namespace CamDock.Tests;

/// <summary>The phone's side of the link, as the tests drive it.</summary>
sealed class TestPhone : IAsyncDisposable
{
    public DeviceIdentity Identity { get; }
    public LinkConnection Conn { get; }
    /// <summary>
    /// The nonce is new for each phone. It goes into the hello as base64url and into the pairing
    /// code.
    /// </summary>
    public byte[] Nonce { get; } = PhoneLinkCrypto.NewNonce();
    readonly int _port;

    TestPhone(DeviceIdentity identity, LinkConnection conn, int port) { Identity = identity; Conn = conn; _port = port; }

    public static async Task<TestPhone> ConnectAsync(PhoneLinkHost host, DeviceIdentity? identity = null)
    {
        identity ??= DeviceIdentity.CreateEphemeral("Phone");
        // TLS with the phone's own certificate is what lets the host see its fingerprint.
        var conn = await Tls.ConnectAsync("127.0.0.1", host.Port, identity, Timeout(10));
        return new TestPhone(identity, conn, host.Port);
    }

    /// <summary>Sends the hello and returns the PC's reply (null when the PC closes instead).</summary>
    public async Task<JsonElement?> HelloAsync(bool paired, int proto = 1, string? nonce = null, string caps = "webcam")
    {
        await Conn.SendJsonAsync(new Dictionary<string, object>
        {
            ["type"] = "hello", ["proto"] = proto, ["nonce"] = nonce ?? Base64Url.Encode(Nonce), ["paired"] = paired,
            ["phone"] = new { name = "Pixel", model = "P8", app = "1.0" },
            ["caps"] = new Dictionary<string, int> { [caps] = 1 },
        });
        return await ReadJsonAsync();
    }

    public Task SendAsync(object message) => Conn.SendJsonAsync(message);

    /// <summary>The next JSON message, or null when the link ends.</summary>
    public async Task<JsonElement?> ReadJsonAsync(int seconds = 10)
    {
        while (await Conn.ReadAsync(Timeout(seconds)) is { } f)
            if (f.Type == FrameType.Json) return LinkConnection.ParseJson(f.Payload);
        return null;
    }

    /// <summary>Opens a data channel on a second connection with the same certificate.</summary>
    public async Task<LinkConnection> OpenChannelAsync(string ch, string? session)
    {
        // The second connection uses the same certificate, so the host matches it to the same
        // pinned phone.
        var c = await Tls.ConnectAsync("127.0.0.1", _port, Identity, Timeout(10));
        await c.SendJsonAsync(new { type = "open", ch, session });
        return c;
    }

    public ValueTask DisposeAsync() => Conn.DisposeAsync();

    public static CancellationToken Timeout(int seconds) => new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token;

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port. It is released again before it is returned.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>An in-memory pin store that already trusts <paramref name="phone"/>.</summary>
    public static PinStore Pinned(DeviceIdentity phone)
    {
        var pins = new PinStore(null!);
        // "Pixel" matches the name HelloAsync sends.
        pins.Pin(new PinnedDevice { Fingerprint = phone.Fingerprint, Name = "Pixel" });
        return pins;
    }

    public static async Task<PhoneLinkHost> StartHostAsync(PinStore pins, IPhoneLinkModule[]? modules = null,
        TimeSpan? pairingTimeout = null)
    {
        var host = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = DeviceIdentity.CreateEphemeral("PC"), Pins = pins, PcName = "Desk PC",
            Modules = modules ?? [], BasePort = FreePort(), PortCount = 1, LoopbackOnly = true,
            AdvertiseMdns = false, PairingTimeout = pairingTimeout ?? TimeSpan.FromSeconds(30),
        });
        await host.StartAsync();
        return host;
    }

    /// <summary>Waits until the condition holds, failing after a few seconds.</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        // The condition is polled at most 100 times, 50 ms apart, which is about 5 s. It is then
        // checked once more, so the failure message is shown.
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Xunit.Assert.True(condition(), "timed out waiting for " + what);
    }
}
