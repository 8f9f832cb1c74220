/*
 * Wire constants: frame type codes, channel numbers, and enums for pairing results and link
 * transport.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace PhoneLink.Core;

public static class FrameType
{
    public const byte Json = 1;
    public const byte Ping = 2;
    public const byte Pong = 3;

    /// <summary>
    /// Media frame types start at 16, apart from the control codes 1 to 3.
    /// </summary>
    public const byte VideoConfig = 16;
    public const byte VideoFrame = 17;
    public const byte AudioConfig = 18;
    public const byte AudioFrame = 19;
}

public static class Channels
{
    public const byte Control = 0;
    public const byte WebcamVideo = 1;
    public const byte WebcamAudio = 2;
}

public enum PairingOutcome
{
    Paired,
    CancelledByPhone,
    CancelledOnPc,
    Rejected,
    TokenRejected,
    TimedOut,
    Disconnected,
}

public enum LinkTransport
{
    Wifi,
    Usb,
}
