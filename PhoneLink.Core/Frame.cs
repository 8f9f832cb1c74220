namespace PhoneLink.Core;

public static class MessageTypes
{
    // 0x00..0x0F — Control channel
    public const byte Json = 0x01;
    public const byte Ping = 0x02;
    public const byte Pong = 0x03;
}

/// <summary>
/// Payload may be a slice of a larger buffer, as produced by DecodeAll.
/// </summary>
public readonly record struct Frame(byte Channel, byte Type, ReadOnlyMemory<byte> Payload);
