/*
 * Declares the imports from CamDock.Native.dll for an H.264 decoder, a virtual camera and NV12
 * copy and conversion routines. Decoders and virtual cameras are opaque IntPtr handles that come
 * from the Create calls and are released by the matching Destroy calls. Most entry points return
 * an int status, and the shown callers treat a non-negative value as success.
 */
using System;
using System.Runtime.InteropServices;

namespace CamDock.Host.Native;

/// <summary>H.264 decoding, the MediaFoundation virtual camera and NV12 copy/convert helpers.</summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// Every import resolves against this one library name, so the DLL must be loadable from the
    /// process's normal search path.
    /// </summary>
    private const string Dll = "CamDock.Native.dll";

    [LibraryImport(Dll)]
    public static unsafe partial int CD_DecoderSetConfig(
        IntPtr decoder, byte* annexB, int length);

    /// <summary>
    /// The callback is an unmanaged stdcall function pointer, so only a static method marked
    /// UnmanagedCallersOnly with the same convention and signature can be passed. Flags such as
    /// keyframe are plain ints, so no bool marshalling is involved.
    /// </summary>
    [LibraryImport(Dll)]
    public static unsafe partial int CD_DecoderDecode(
        IntPtr decoder, byte* annexB, int length, long ptsMicros, int keyframe,
        delegate* unmanaged[Stdcall]<IntPtr, byte*, byte*, int, int, int, long, void> cb, IntPtr ctx);

    [LibraryImport(Dll)]
    public static partial void CD_DecoderDestroy(IntPtr decoder);

    [LibraryImport(Dll)]
    public static partial int CD_VCamStart(IntPtr vcam);

    [LibraryImport(Dll)]
    public static partial int CD_VCamStop(IntPtr vcam);

    [LibraryImport(Dll)]
    public static partial int CD_VCamRemove(IntPtr vcam);

    [LibraryImport(Dll)]
    public static partial void CD_VCamDestroy(IntPtr vcam);

    [LibraryImport(Dll)]
    public static unsafe partial void CD_CopyNv12(
        byte* srcY, byte* srcUV, int width, int height, int srcPitch,
        byte* dst, int dstStride, int mirror);

    /// <summary>
    /// Unlike CD_CopyNv12, this takes a destination width and height separate from the source size,
    /// as well as a destination stride.
    /// </summary>
    [LibraryImport(Dll)]
    public static unsafe partial void CD_Nv12ToBgra(
        byte* srcY, byte* srcUV, int width, int height, int srcPitch,
        byte* dst, int dstW, int dstH, int dstStride, int mirror);

    [LibraryImport(Dll)]
    public static partial int CD_DecoderCreate(out IntPtr decoder);

    [LibraryImport(Dll)]
    public static partial int CD_VCamIsSupported(out int supported);

    /// <summary>
    /// Both strings are marshalled as UTF-16, and the handle comes back through the out parameter.
    /// </summary>
    [LibraryImport(Dll, StringMarshalling = StringMarshalling.Utf16)]
    public static partial int CD_VCamCreate(string friendlyName, string sourceClsid, out IntPtr vcam);
}
