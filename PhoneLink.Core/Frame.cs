/*
 * One decoded message: channel byte, type byte, and its payload bytes.
 */
namespace PhoneLink.Core;

public readonly record struct Frame(byte Channel, byte Type, ReadOnlyMemory<byte> Payload);
