using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PhoneLink.Core;

/// <summary>What the phone needs to pair by QR code: where the PC is, its fingerprint and a single-use token.</summary>
public sealed record PairingInvite(string Host, int Port, string Fingerprint, string Token, string PcName, DateTimeOffset Expires)
{
    /// <summary>The text shown as a QR code.</summary>
    public string Uri =>
        $"phonelink://pair?host={E(Host)}&port={Port}&fp={E(Fingerprint)}&token={E(Token)}&name={E(PcName)}";

    static string E(string s) => System.Uri.EscapeDataString(s);

    /// <summary>IPv4 addresses of the interfaces that are up and not loopback.</summary>
    public static List<IPAddress> ReachableLocalAddresses() =>
        UpInterfaces().SelectMany(Ipv4Of).Distinct().ToList();

    /// <summary>One reachable address, preferring an interface with a gateway; null when there is none.</summary>
    public static IPAddress? BestLocalAddress()
    {
        var up = UpInterfaces().ToList();
        return up.Where(n => n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any)))
                   .SelectMany(Ipv4Of).FirstOrDefault()
               ?? up.SelectMany(Ipv4Of).FirstOrDefault();
    }

    static IEnumerable<NetworkInterface> UpInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n =>
            n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    static IEnumerable<IPAddress> Ipv4Of(NetworkInterface n) =>
        n.GetIPProperties().UnicastAddresses.Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
}

/// <summary>A phone asking to pair by comparing a six-digit code.</summary>
public sealed class PairingRequest(string sas, string deviceName, string model, string fingerprint)
{
    readonly CancellationTokenSource _cancel = new();

    /// <summary>The code grouped by three, as shown on both screens.</summary>
    public string DisplayCode => PhoneLinkCrypto.FormatSas(sas);
    public string DeviceName => deviceName;
    public string Model => model;
    public string Fingerprint => fingerprint;
    public PairingOutcome? Outcome { get; set; }
    public CancellationToken CancelToken => _cancel.Token;

    /// <summary>Ends the pairing from the PC.</summary>
    public void Cancel() => _cancel.Cancel();
}
