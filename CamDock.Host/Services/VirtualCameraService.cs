/*
 * Manages one native virtual camera. It checks that the platform supports one and that the COM
 * class SourceClsid is registered, then creates and starts the camera on a dedicated MTA thread,
 * and later removes or destroys it. Status records the outcome of each step, and every change goes
 * through Set, which raises StatusChanged. The native handle in _vcam is set only after a
 * successful start and is cleared by Remove or Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CamDock.Host.Native;
using PhoneLink.Core;

namespace CamDock.Host.Services;

public enum CameraStatus
{
    Unknown,
    NotRegistered, NotSupported, NotAdded, Adding, Added, Denied, Failed,
}

public enum LampState { Ready, Live, Reconnecting, Paused }

public sealed class VirtualCameraService : IDisposable
{
    public const string SourceClsid = "{A312310D-3B24-4A14-A377-D0EB7E65C873}";
    public const string FriendlyName = "CamDock Camera";
    private IntPtr _vcam;
    private Thread? _thread;

    public CameraStatus Status { get; private set; } = CameraStatus.Unknown;
    public int LastError { get; private set; }
    public event Action<CameraStatus>? StatusChanged;

    /// <summary>
    /// Reads the default value of the class's InprocServer32 key under HKLM, which holds the DLL
    /// path. It returns null when the key is absent or the value is missing or not a string.
    /// </summary>
    public static string? RegisteredDllPath()
    {
        using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            $@"SOFTWARE\Classes\CLSID\{SourceClsid}\InprocServer32");
        return k?.GetValue(null) as string;
    }

    public static bool IsSourceRegistered()
    {
        string? p = RegisteredDllPath();
        // A registry entry whose file no longer exists counts as not registered.
        return p is not null && System.IO.File.Exists(p);
    }

    public static bool IsSupported()
    {
        // Support requires both a non-negative return and a nonzero flag. A missing DLL or entry
        // point reports unsupported instead of throwing.
        try { return NativeMethods.CD_VCamIsSupported(out int s) >= 0 && s != 0; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    public Task<CameraStatus> AddAsync()
    {
        // A call made while adding or after success returns the current status without starting a
        // second thread. Any other status allows a new attempt.
        if (Status is CameraStatus.Added or CameraStatus.Adding) return Task.FromResult(Status);
        if (!IsSupported()) return Task.FromResult(Set(CameraStatus.NotSupported));
        if (!IsSourceRegistered()) return Task.FromResult(Set(CameraStatus.NotRegistered));

        Set(CameraStatus.Adding);
        // Continuations run asynchronously, so awaiting code does not run inline on the worker
        // thread when the result is set.
        var tcs = new TaskCompletionSource<CameraStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        _thread = new Thread(() =>
        {
            try
            {
                int hr = NativeMethods.CD_VCamCreate(FriendlyName, SourceClsid, out var h);
                if (hr >= 0)
                {
                    hr = NativeMethods.CD_VCamStart(h);
                    // If start fails, the created camera is destroyed here, so _vcam is only
                    // assigned a started camera.
                    if (hr >= 0) _vcam = h; else NativeMethods.CD_VCamDestroy(h);
                }
                LastError = hr;
                PhoneLinkLog.Info($"MFCreateVirtualCamera/Start: 0x{hr:X8}");
                // 0x80070005 is the access-denied HRESULT and maps to Denied, and any other
                // negative value maps to Failed. Set runs on this worker thread, so StatusChanged
                // handlers are called there.
                tcs.TrySetResult(Set(hr >= 0 ? CameraStatus.Added
                    : hr == unchecked((int)0x80070005) ? CameraStatus.Denied
                    : CameraStatus.Failed));
            }
            catch (Exception e) { PhoneLinkLog.Error("virtual camera", e); LastError = e.HResult; tcs.TrySetResult(Set(CameraStatus.Failed)); }
        })
        { IsBackground = true, Name = "CamDock vcam" };
        // The apartment can only be set before Start, which is why this call comes first.
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
        return tcs.Task;
    }

    public void Remove()
    {
        // With no camera held this returns at once, so a second call has no effect.
        if (_vcam == IntPtr.Zero) return;
        // A failed remove is logged and a failing HRESULT reported as Failed; the handle is still
        // destroyed and cleared afterwards.
        int hr = 0;
        try { hr = NativeMethods.CD_VCamRemove(_vcam); } catch (Exception e) { PhoneLinkLog.Error("vcam remove", e); }
        if (hr < 0) { LastError = hr; PhoneLinkLog.Warn($"vcam remove: 0x{hr:X8}"); }
        NativeMethods.CD_VCamDestroy(_vcam);
        _vcam = IntPtr.Zero;
        Set(hr >= 0 ? CameraStatus.NotAdded : CameraStatus.Failed);
    }

    /// <summary>
    /// Stores the status, notifies listeners synchronously on the calling thread and returns the
    /// value, so callers can pass it straight to TrySetResult or Task.FromResult.
    /// </summary>
    private CameraStatus Set(CameraStatus s) { Status = s; StatusChanged?.Invoke(s); return s; }

    public void Dispose()
    {
        // Only destroys the handle. Unlike Remove, it does not call CD_VCamRemove, change Status
        // or raise StatusChanged, and an SEHException from native code is swallowed.
        if (_vcam != IntPtr.Zero)
        {
            try { NativeMethods.CD_VCamDestroy(_vcam); } catch (System.Runtime.InteropServices.SEHException) { }
            _vcam = IntPtr.Zero;
        }
    }
}
