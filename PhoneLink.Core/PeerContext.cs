using System.Net;
using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>One linked phone: its control connection, what its hello said, and its open data channels.</summary>
public sealed class PeerContext
{
    readonly LinkConnection _conn;
    readonly JsonElement _caps;
    readonly List<LinkChannel> _channels = [];

    public PeerContext(LinkConnection conn, JsonElement hello, CancellationToken token)
    {
        _conn = conn;
        Token = token;
        if (hello.TryGetProperty("phone", out var phone) && phone.ValueKind == JsonValueKind.Object)
        {
            Name = Str(phone, "name");
            Model = Str(phone, "model");
            App = Str(phone, "app");
        }
        _caps = hello.TryGetProperty("caps", out var caps) ? caps : default;
        IPAddress remote = conn.RemoteEndPoint.Address;
        // adb reverse delivers the phone's connection from this machine's loopback address.
        Transport = IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote)
            ? LinkTransport.Usb : LinkTransport.Wifi;
    }

    /// <summary>The phone's certificate fingerprint.</summary>
    public string Id => _conn.RemoteFingerprint;
    public string Name { get; } = "";
    public string Model { get; } = "";
    public string App { get; } = "";
    public CancellationToken Token { get; }
    public LinkTransport Transport { get; }
    public long RttMicros => _conn.RttMicros;

    /// <summary>Raised for every message the phone sends on the control connection.</summary>
    public event Action<string, JsonElement>? Message;

    public bool HasCap(string id) => _caps.ValueKind == JsonValueKind.Object && _caps.TryGetProperty(id, out _);

    /// <summary>Sends on the control connection; throws IOException when the link is closed.</summary>
    public Task SendJsonAsync(object message) => _conn.SendJsonAsync(message);

    public void RaiseMessage(string type, JsonElement message) => Message?.Invoke(type, message);

    public void AddChannel(LinkChannel channel)
    {
        lock (_channels) _channels.Add(channel);
    }

    public void RemoveChannel(LinkChannel channel)
    {
        lock (_channels) _channels.Remove(channel);
    }

    /// <summary>Ends the control link and every data channel of this phone.</summary>
    public void Disconnect()
    {
        LinkChannel[] open;
        lock (_channels) open = [.. _channels];
        foreach (var c in open) c.Close();
        _conn.Abort();
    }

    public override string ToString() => $"{Name} [{Id[..8]}] {Transport} {_conn.RemoteEndPoint}";

    static string Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
}

/// <summary>A data channel: a second connection from a linked phone that carries one stream.</summary>
public sealed class LinkChannel(PeerContext peer, LinkConnection conn, string name, string? session, byte streamId)
{
    public PeerContext Peer => peer;
    /// <summary>The channel kind, such as "webcam.video".</summary>
    public string Name => name;
    public string? Session => session;
    public byte StreamId => streamId;

    /// <summary>The next frame of the channel; null at its end.</summary>
    public ValueTask<Frame?> ReadAsync(CancellationToken ct) => conn.ReadAsync(ct);

    public void Close() => conn.Abort();
}
