/*
 * Encodes and decodes frames with a 6-byte header, either one at a time from a stream or all at
 * once from a buffer, plus builders and a parser for ping and video payloads. Stream reads return
 * null on an end of stream that falls between frames and throw FramingException when a header or
 * payload is cut short. Every encode and decode path checks the length against MaxPayload.
 */
using System.Buffers.Binary;

namespace PhoneLink.Core;

/// <summary>
/// Wire format: after TLS, every message is [u8 channel][u8 type][u32 big-endian length][payload].
/// Format is a hard contract with the Android client.
/// </summary>
public static class FrameCodec
{
    public const int HeaderSize = 6;
    /// <summary>
    /// 8 MiB, that is 8,388,608 bytes, enforced on both the writing and the reading side.
    /// </summary>
    public const int MaxPayload = 8 * 1024 * 1024;

    public static void WriteHeader(Span<byte> destination, byte channel, byte type, int length)
    {
        // Casting to uint turns a negative length into a huge value, so it fails the same test; -1
        // becomes 4,294,967,295.
        if ((uint)length > MaxPayload) throw new FramingException($"Payload {length} exceeds {MaxPayload}");
        destination[0] = channel;
        destination[1] = type;
        // The length fills bytes 2 to 5, most significant first; a length of 300 is written as 00
        // 00 01 2C.
        BinaryPrimitives.WriteUInt32BigEndian(destination[2..], (uint)length);
    }

    public static byte[] Encode(byte channel, byte type, ReadOnlySpan<byte> payload)
    {
        byte[] buf = new byte[HeaderSize + payload.Length];
        WriteHeader(buf, channel, type, payload.Length);
        payload.CopyTo(buf.AsSpan(HeaderSize));
        return buf;
    }

    public static byte[] Encode(Frame f) => Encode(f.Channel, f.Type, f.Payload.Span);

    /// <summary>Reads one frame; returns null on a clean end of stream and throws <see cref="FramingException"/> otherwise.</summary>
    public static async ValueTask<Frame?> ReadAsync(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[HeaderSize];
        int read = await ReadFullyAsync(stream, header, ct).ConfigureAwait(false);
        // Zero bytes before a header means the peer closed between frames, which is the clean end
        // of the stream.
        if (read == 0) return null;
        if (read < HeaderSize) throw new FramingException("Truncated header");

        uint len = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2));
        if (len > MaxPayload) throw new FramingException($"Payload {len} exceeds {MaxPayload}");

        // A zero-length payload uses an empty array and skips the second read entirely.
        byte[] payload = len == 0 ? [] : new byte[(int)len];
        if (len != 0 && await ReadFullyAsync(stream, payload, ct).ConfigureAwait(false) < (int)len)
            throw new FramingException("Truncated payload");

        return new Frame(header[0], header[1], payload);
    }

    /// <summary>
    /// The iteration is lazy: each yielded payload is a slice of the caller's buffer rather than a
    /// copy, and a malformed frame only throws once enumeration reaches it, after the earlier
    /// frames have already been yielded.
    /// </summary>
    public static IEnumerable<Frame> DecodeAll(byte[] buffer)
    {
        int pos = 0;
        while (pos < buffer.Length)
        {
            if (buffer.Length - pos < HeaderSize) throw new FramingException("Truncated header");
            uint len = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(pos + 2));
            if (len > MaxPayload) throw new FramingException("Too large");
            // Example: a 9-byte buffer holding a header that declares length 4 leaves only 3
            // bytes, so it throws.
            if (buffer.Length - pos - HeaderSize < len) throw new FramingException("Truncated payload");
            yield return new Frame(buffer[pos], buffer[pos + 1], buffer.AsMemory(pos + HeaderSize, (int)len));
            pos += HeaderSize + (int)len;
        }
    }

    /// <summary>
    /// Stream reads may return fewer bytes than requested, so this loops until the buffer is full;
    /// a shorter total means the stream ended first.
    /// </summary>
    static async ValueTask<int> ReadFullyAsync(Stream s, Memory<byte> buf, CancellationToken ct)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int n = await s.ReadAsync(buf[total..], ct).ConfigureAwait(false);
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>Ping/Pong payload: u64 big-endian monotonic microseconds.</summary>
    public static byte[] PingPayload(ulong micros)
    {
        byte[] b = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(b, micros);
        return b;
    }

    /// <summary>Video frame payload: u64 PTS micros + u8 keyframe flag + H.264 access unit.</summary>
    public static byte[] VideoFramePayload(ulong ptsMicros, bool keyframe, ReadOnlySpan<byte> accessUnit)
    {
        // Layout: PTS in bytes 0 to 7, the keyframe flag at byte 8, and the access unit from byte
        // 9 on.
        byte[] b = new byte[9 + accessUnit.Length];
        BinaryPrimitives.WriteUInt64BigEndian(b, ptsMicros);
        b[8] = keyframe ? (byte)1 : (byte)0;
        accessUnit.CopyTo(b.AsSpan(9));
        return b;
    }

    public static (ulong Pts, bool Keyframe, ReadOnlyMemory<byte> AccessUnit) ParseVideoFrame(
        ReadOnlyMemory<byte> payload)
    {
        if (payload.Length < 9) throw new FramingException("Video frame too short");
        var span = payload.Span;
        // Only the low bit of the flag byte is tested, and the access unit is a slice of the
        // payload memory, not a copy.
        return (BinaryPrimitives.ReadUInt64BigEndian(span), (span[8] & 1) != 0, payload.Slice(9));
    }
}

public sealed class FramingException(string message) : IOException(message);
