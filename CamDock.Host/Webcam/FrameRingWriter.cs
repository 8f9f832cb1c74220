/*
 * Opens a named shared-memory frame ring and its signal event, both created by another process,
 * and reads and writes fixed offsets in the ring's header. The ring is a 4096-byte header followed
 * by three NV12 slots, each sized for 3840x2160. Every access through the mapped pointer happens
 * under _gate, and a null _base means no ring is open. Start runs Tick on a 100 ms timer. The
 * properties read the consumer fields that the other side writes, and State writes the host state
 * back into the header.
 */
using System.IO.MemoryMappedFiles;

namespace CamDock.Host.Webcam;

public sealed partial class FrameRingWriter : IDisposable
{
    // Two names: Global\ is tried first, Local\ as the fallback.
    public const string RingGlobal = @"Global\CamDock.FrameRing";
    public const string RingLocal = @"Local\CamDock.FrameRing";
    public const string EventGlobal = @"Global\CamDock.FrameEvent";
    public const string EventLocal = @"Local\CamDock.FrameEvent";

    private const uint Magic = 0x31524443;                  // 'CDR1' little endian
    private const int HeaderBytes = 4096;
    private const int SlotCount = 3;
    private const int MaxW = 3840, MaxH = 2160;
    /// <summary>
    /// The luma plane is 3840*2160 = 8,294,400 bytes and interleaved chroma adds half that again,
    /// so TotalBytes = 4096 + 3*12,441,600 = 37,328,896.
    /// </summary>
    private const long SlotBytes = (long)MaxW * MaxH * 3 / 2;          // NV12 at 4K = 12,441,600
    private const long TotalBytes = HeaderBytes + SlotCount * SlotBytes;

    // 4096-byte header, then the slots.
    private const int OffLatestSeq = 32;
    private const int OffHostState = 40;
    private const int OffHostPid = 44;
    private const int OffHostHeartbeat = 48;
    private const int OffConsumerActive = 56;       // int > 0 means a client has the camera
    private const int OffConsumerW = 60, OffConsumerH = 64, OffFpsNum = 68, OffFpsDen = 72;
    private const int OffConsumerHeartbeat = 80;
    private const int OffFramesDelivered = 88;
    private const int OffSlots = 96;
    /// <summary>
    /// Reads the 64-bit delivered-frame counter from the header under the lock, and returns 0 while
    /// no ring is mapped.
    /// </summary>
    public unsafe long FramesDelivered { get { lock (_gate) return _base == null ? 0 : *(long*)(_base + OffFramesDelivered); } }
    private const int SlotInfoSize = 40;

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
    private EventWaitHandle? _event;
    private unsafe byte* _base;
    private Timer? _timer;
    private bool _lastConsumer;
    private int _idleTicks;
    public event Action<bool>? ConsumerActiveChanged;
    public void Start()
    {
        // A due time of 0 runs the first Tick at once, then one every 100 ms on a pool thread.
        _timer = new Timer(_ => Tick(), null, 0, 100);
    }
    public unsafe bool IsOpen => _base != null;
    public string? OpenedName { get; private set; }              // the actual section, Global\ or Local\
    private readonly object _gate = new();
    private RingHostState _state = RingHostState.Waiting;
    /// <summary>
    /// The field is always updated, even while closed; the header copy is written only while a ring
    /// is mapped.
    /// </summary>
    public unsafe RingHostState State { get => _state; set { _state = value; lock (_gate) if (_base != null) *(int*)(_base + OffHostState) = (int)value; } }

    public bool ConsumerActive
    {
        get
        {
            // A consumer whose heartbeat is older than five seconds counts as gone.
            lock (_gate) return ConsumerActiveLocked();
        }
    }

    private unsafe bool ConsumerActiveLocked()
    {
        if (_base is null) return false;
        long lastHeartbeat = *(long*)(_base + OffConsumerHeartbeat);
        // Both values are FILETIME-style 100 ns units, as is TicksPerSecond, so the limit is
        // 50,000,000. A heartbeat 6 s old differs by 60,000,000 and fails. A heartbeat of 0
        // differs by centuries and fails too.
        bool fresh = DateTime.UtcNow.ToFileTimeUtc() - lastHeartbeat < 5 * TimeSpan.TicksPerSecond;
        return *(int*)(_base + OffConsumerActive) > 0 && fresh;
    }

    private unsafe void CloseLocked()
    {
        // This balances the AcquirePointer taken in TryOpenLocked, and it runs only when _base was
        // set, so acquires and releases stay paired.
        if (_base != null) _view!.SafeMemoryMappedViewHandle.ReleasePointer();
        _base = null;
        _view?.Dispose(); _view = null;
        _mmf?.Dispose(); _mmf = null;
        _event?.Dispose(); _event = null;
        OpenedName = null;
    }

    public unsafe (int w, int h, int fps) ConsumerMode
    {
        get
        {
            lock (_gate)
            {
                if (_base is null) return (0, 0, 0);
                // The denominator is clamped to at least 1 so a zero written by the consumer
                // cannot divide by zero. The division is integral, so 30000/1001 gives 29.
                int f = Math.Max(1, *(int*)(_base + OffFpsDen));
                return (*(int*)(_base + OffConsumerW), *(int*)(_base + OffConsumerH), *(int*)(_base + OffFpsNum) / f);
            }
        }
    }

    private unsafe void TryOpenLocked()
    {
        // Global names are tried before Local ones, and the first section that opens and carries
        // the magic value wins.
        foreach (var (ring, ev) in new[] { (RingGlobal, EventGlobal), (RingLocal, EventLocal) })
        {
            try
            {
                // A missing section throws FileNotFoundException, which is ignored so the next
                // name is tried; access denied is logged instead.
                var f = MemoryMappedFile.OpenExisting(ring, MemoryMappedFileRights.ReadWrite);
                MemoryMappedViewAccessor v;
                // A section too small for the whole ring fails here; the opened section is released.
                try { v = f.CreateViewAccessor(0, TotalBytes, MemoryMappedFileAccess.ReadWrite); }
                catch { f.Dispose(); throw; }
                byte* p = null; v.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
                // AcquirePointer yields the start of the mapped allocation, and PointerOffset
                // moves it to the requested view start at offset 0.
                p += v.PointerOffset;
                // A section with the wrong magic value has its pointer, view and file released
                // before the next name is tried.
                if (*(uint*)p != Magic) { v.SafeMemoryMappedViewHandle.ReleasePointer(); v.Dispose(); f.Dispose(); continue; }
                EventWaitHandle? e = null;
                // The event is optional: if it cannot be opened, _event stays null and the ring
                // still opens.
                try { e = EventWaitHandle.OpenExisting(ev); } catch (Exception) { }
                _mmf = f; _view = v; _event = e; _base = p; OpenedName = ring;
                PhoneLink.Core.PhoneLinkLog.Info($"Frame ring open: {ring}");
                return;
            }
            catch (FileNotFoundException) { }
            catch (UnauthorizedAccessException ex) { PhoneLink.Core.PhoneLinkLog.Warn($"ring {ring}: {ex.Message}"); }
            catch (IOException) { }
        }
    }

    public unsafe void Dispose()
    {
        _timer?.Dispose();
        lock (_gate)
        {
            // Stopped is written into the header before the pointer is released, so the other
            // process can see the host is gone.
            if (_base != null)
            {
                *(int*)(_base + OffHostState) = (int)RingHostState.Stopped;
                _view!.SafeMemoryMappedViewHandle.ReleasePointer();
            }
            _base = null;
            _view?.Dispose();
            _mmf?.Dispose();
            _event?.Dispose();
        }
    }
}
