using Makaretu.Dns;

namespace PhoneLink.Core;

/// <summary>Advertises <c>_phonelink._tcp.local</c> with a device card in TXT; the Android client
/// lists, shows, picks and connects.</summary>
public sealed class MdnsAdvertiser : IDisposable
{
    public const string ServiceType = "_phonelink._tcp";

    MulticastService? _mdns;
    ServiceDiscovery? _sd;
    ServiceProfile? _profile;

    public bool IsRunning => _sd is not null;

    /// <summary>
    /// Publishes the service. <paramref name="txt"/> is the device card the
    /// Android client renders before it connects.
    /// Re-publishing the same instance again is harmless.
    /// </summary>
    public void Start(string instanceName, int port,
        IReadOnlyDictionary<string, string> txt)
    {
        Stop();
        // Characters other than letters, digits and hyphen become hyphens, and leading or trailing
        // hyphens are trimmed.
        string safe = new string(instanceName.Select(c =>
            char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray()).Trim('-');
        if (safe.Length == 0) safe = "PhoneLink";   // a card with no name helps nobody
        // An mDNS label holds at most 63 bytes of UTF-8, and a letter may take several.
        while (System.Text.Encoding.UTF8.GetByteCount(safe) > 63) safe = safe[..^1];
        var addresses = PairingInvite.ReachableLocalAddresses();
        _profile = new ServiceProfile(safe, ServiceType, (ushort)port,
            addresses.Count > 0 ? addresses : null);
        foreach (var (key, value) in txt)
            _profile.AddProperty(key, value);
        _mdns = new MulticastService();
        _sd = new ServiceDiscovery(_mdns);
        _mdns.Start();
        // Advertise answers queries; Announce sends an unsolicited announcement so listening
        // phones see the device right away.
        _sd.Advertise(_profile);
        _sd.Announce(_profile);
        PhoneLinkLog.Info($"mDNS: {safe}.{ServiceType}.local port {port} on {string.Join(", ", addresses)}");
    }

    public void Stop()
    {
        // Unadvertising before dispose lets peers drop the entry instead of waiting for it to
        // expire.
        try { if (_sd is not null && _profile is not null) _sd.Unadvertise(_profile); } catch { }
        try { _sd?.Dispose(); } catch { }
        try { _mdns?.Stop(); _mdns?.Dispose(); } catch { }
        _sd = null;
        _mdns = null;
    }

    public void Dispose() => Stop();
}
