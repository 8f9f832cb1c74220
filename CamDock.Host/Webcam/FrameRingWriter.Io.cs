namespace CamDock.Host.Webcam;

/// <summary>The timer and frame halves of the ring writer.</summary>
public sealed partial class FrameRingWriter
{
    /// <summary>
    /// A section whose camera side has not written its heartbeat for this long is no longer
    /// served, and is closed so a new one can be picked up.
    /// </summary>
    private const long UnservedAfter = 10 * TimeSpan.TicksPerSecond;

    /// <summary>Opens the ring when it appears, keeps the host fields fresh and reports the consumer.</summary>
    private unsafe void Tick()
    {
        bool consumer, changed;
        lock (_gate)
        {
            // The section is created by the camera's media source; looking for it about once a
            // second is enough.
            if (_base == null && _idleTicks++ % 10 == 0) TryOpenLocked();
            if (_base != null)
            {
                long now = DateTime.UtcNow.ToFileTimeUtc();
                if (now - *(long*)(_base + OffConsumerHeartbeat) > UnservedAfter)
                {
                    PhoneLink.Core.PhoneLinkLog.Info($"Frame ring {OpenedName} no longer served");
                    CloseLocked();
                    _idleTicks = 1;
                }
                else
                {
                    *(int*)(_base + OffHostPid) = Environment.ProcessId;
                    *(long*)(_base + OffHostHeartbeat) = now;
                    *(int*)(_base + OffHostState) = (int)_state;
                }
            }
            consumer = ConsumerActiveLocked();
            changed = consumer != _lastConsumer;
            _lastConsumer = consumer;
        }
        if (changed) ConsumerActiveChanged?.Invoke(consumer);
    }

    /// <summary>Copies one decoded NV12 picture into the next slot and publishes it.</summary>
    public unsafe void Write(byte* y, byte* uv, int width, int height, int pitch, long ptsMicros, bool mirror)
    {
        if (width <= 0 || height <= 0 || width > MaxW || height > MaxH) return;
        lock (_gate)
        {
            if (_base == null) return;
            long seq = Volatile.Read(ref *(long*)(_base + OffLatestSeq)) + 1;
            int slot = (int)(seq % SlotCount);
            byte* dst = _base + HeaderBytes + slot * SlotBytes;
            Native.NativeMethods.CD_CopyNv12(y, uv, width, height, pitch, dst, width, mirror ? 1 : 0);
            // Slot record: sequence, width, height, stride, then the pts at offset 24.
            byte* info = _base + OffSlots + slot * SlotInfoSize;
            *(long*)info = seq;
            *(int*)(info + 8) = width;
            *(int*)(info + 12) = height;
            *(int*)(info + 16) = width;
            *(long*)(info + 24) = ptsMicros;
            // The sequence is published last, so a reader never sees a slot that is half written.
            Volatile.Write(ref *(long*)(_base + OffLatestSeq), seq);
            _event?.Set();
        }
    }
}
