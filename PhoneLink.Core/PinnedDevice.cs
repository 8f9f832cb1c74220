/*
 * Holds one paired phone's record: the fingerprint and pairing time are set once, while name,
 * model, app and last-seen time stay mutable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhoneLink.Core;

/// <summary>One paired phone.</summary>
public sealed record PinnedDevice
{
    public required string Fingerprint { get; init; }
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string App { get; set; } = "";
    public DateTimeOffset PairedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
}
