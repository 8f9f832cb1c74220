/*
 * Wraps a native H.264 decoder handle and turns its C-style frame callback into a managed delegate
 * call. A GCHandle to this instance is passed as the callback context, so the static OnFrame can
 * recover the object. Decode stores the caller's handler in _current only while the native call
 * runs, and OnFrame forwards each decoded picture to it as an Nv12Frame.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CamDock.Host.Native;

namespace CamDock.Host.Webcam;

/// <summary>
/// One decoded picture, in the decoder's own buffer. Valid only for the duration of the callback.
/// </summary>
public readonly unsafe struct Nv12Frame(byte* y, byte* uv, int width, int height, int pitch, long ptsMicros)
{
    public byte* Y { get; } = y;
    public byte* UV { get; } = uv;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Pitch { get; } = pitch;
    public long PtsMicros { get; } = ptsMicros;
}

public sealed class H264Decoder : IDisposable
{
    public delegate void FrameHandler(in Nv12Frame frame);

    private nint _handle;
    private GCHandle _self;
    private FrameHandler? _current;

    public unsafe H264Decoder()
    {
        int hr = NativeMethods.CD_DecoderCreate(out _handle);
        // A negative HRESULT means creation failed; the GCHandle is then never allocated.
        if (hr < 0) throw new COMException("H.264 decoder could not start", hr);
        // A plain (unpinned) handle is enough because it is only used to look the object up again,
        // never to pass its address.
        _self = GCHandle.Alloc(this);
    }

    public unsafe void SetConfig(ReadOnlySpan<byte> spsPps)
    {
        fixed (byte* p = spsPps)
            NativeMethods.CD_DecoderSetConfig(_handle, p, spsPps.Length);
    }

    /// <summary>
    /// Decodes one access unit; <paramref name="onFrame"/> runs during the call for each picture
    /// it yields. Returns the native HRESULT.
    /// </summary>
    public unsafe int Decode(ReadOnlySpan<byte> annexB, long ptsMicros, bool keyframe, FrameHandler onFrame)
    {
        // The finally clears the handler, so a callback arriving after Decode returns finds null
        // and is dropped.
        _current = onFrame;
        try
        {
            fixed (byte* p = annexB)
                return NativeMethods.CD_DecoderDecode(_handle, p, annexB.Length, ptsMicros, keyframe ? 1 : 0,
                    &OnFrame, GCHandle.ToIntPtr(_self));
        }
        finally { _current = null; }
    }

    /// <summary>
    /// This attribute lets &amp;OnFrame be handed to native code as a stdcall function pointer. No
    /// exception may unwind into the native caller, hence the catch-all that logs instead.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe void OnFrame(nint ctx, byte* y, byte* uv, int w, int h, int pitch, long pts)
    {
        try
        {
            var self = (H264Decoder)GCHandle.FromIntPtr(ctx).Target!;
            if (self._current is null) return;
            var f = new Nv12Frame(y, uv, w, h, pitch, pts);
            self._current(in f);
        }
        catch (Exception ex)
        {
            PhoneLink.Core.PhoneLinkLog.Error("frame callback", ex);
        }
    }

    public void Dispose()
    {
        // The handle is zeroed so a second Dispose skips the destroy call.
        if (_handle != 0) { NativeMethods.CD_DecoderDestroy(_handle); _handle = 0; }
        if (_self.IsAllocated) _self.Free();
    }
}
