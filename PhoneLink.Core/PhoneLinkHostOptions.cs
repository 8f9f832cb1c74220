namespace PhoneLink.Core;

/// <summary>Settings for a <see cref="PhoneLinkHost"/>.</summary>
public sealed class PhoneLinkHostOptions
{
    public required DeviceIdentity Identity { get; init; }
    public required PinStore Pins { get; init; }
    public string PcName { get; init; } = Environment.MachineName;
    public IReadOnlyList<IPhoneLinkModule> Modules { get; init; } = [];
    /// <summary>First port tried; the range is the one FirewallHelper opens.</summary>
    public int BasePort { get; init; } = 47600;
    public int PortCount { get; init; } = 10;
    public bool LoopbackOnly { get; init; }
    public bool AdvertiseMdns { get; init; } = true;
    public TimeSpan InviteLifetime { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan PairingTimeout { get; init; } = TimeSpan.FromMinutes(2);
}
