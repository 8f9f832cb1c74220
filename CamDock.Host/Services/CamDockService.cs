/*
 * Builds, joins and releases the host's runtime parts. StartAsync must run first, in this order:
 * it opens logging, loads the identity, opens the pin store, starts the frame ring, builds the
 * webcam module over that ring with an optional mic, and starts the link host with that module.
 * Only then does it start adb reverse on the port the host reports. BuildSupportReportAsync reads
 * the live state of all these parts into text, so it needs Link set by StartAsync. DisposeAsync
 * releases the parts once, roughly in reverse order.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using CamDock.Host.Webcam;
using PhoneLink.Core;

namespace CamDock.Host.Services;

/// <summary>Starts and joins the parts: identity, pins, the link host with the webcam module, the mic stream, the frame ring and adb.</summary>
public sealed class CamDockService : IAsyncDisposable
{
    public const string AppName = "CamDock";

    public bool LoopbackOnly { get; init; }
    public bool NoUsb { get; init; }
    public string? UsbSerial { get; init; }
    /// <summary>Folder for identity, pins, settings and logs; null uses DeviceIdentity.DefaultDirectory.</summary>
    public string? ProfileDir { get; init; }

    private Settings? _settings;
    private DeviceIdentity? _identity;
    private bool _disposed;

    /// <summary>Loaded from the profile folder on first use, so it can be read before StartAsync.</summary>
    public Settings Settings => _settings ??= Settings.Load(ProfileDir);
    /// <summary>
    /// Link, Pins and Webcam are assigned only in StartAsync, so they read null before it runs.
    /// </summary>
    public PhoneLinkHost Link { get; private set; } = null!;
    public PinStore Pins { get; private set; } = null!;
    public WebcamModule Webcam { get; private set; } = null!;
    public VirtualCameraService Camera { get; } = new();
    public FrameRingWriter Ring { get; } = new();
    /// <summary>Null with --no-usb.</summary>
    public AdbReverseHelper? Adb { get; private set; }
    public string PcName => Environment.MachineName;

    public async Task StartAsync()
    {
        // Logging starts first so every later step can log; with a profile folder the logs go to
        // its logs subfolder, otherwise null is passed on.
        PhoneLinkLog.Init(AppName, ProfileDir is null ? null : Path.Combine(ProfileDir, "logs"));
        _identity = DeviceIdentity.LoadOrCreate(ProfileDir);
        Pins = ProfileDir is null ? PinStore.OpenDefault() : new PinStore(Path.Combine(ProfileDir, "pins.json"));
        // The ring is started before the webcam module that writes into it is built.
        Ring.Start();
        // MicStream.TryStart may return null, and the support report then shows the mic as port in
        // use.
        Webcam = new WebcamModule(Ring) { Mic = MicStream.TryStart() };
        Link = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = _identity, Pins = Pins, PcName = PcName, Modules = [Webcam], LoopbackOnly = LoopbackOnly,
        });
        await Link.StartAsync();
        if (!NoUsb)
        {
            // This is built only after the host has started, because it needs Link.Port.
            Adb = new AdbReverseHelper(Link.Port) { OnlySerial = UsbSerial };
            Adb.Start();
        }
    }

    /// <summary>Plain text of what the Fix screen checks and what support needs.</summary>
    public async Task<string> BuildSupportReportAsync()
    {
        var r = new StringBuilder();
        r.AppendLine($"CamDock {typeof(CamDockService).Assembly.GetName().Version}");
        r.AppendLine($"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        r.AppendLine($"PC: {PcName} ({Link.Identity.ShortId})");
        r.AppendLine($"Port: {Link.Port}, listening: {Link.IsListening}, advertising: {Link.IsAdvertising}");
        // X8 pads the error to eight upper-case hex digits, so 255 prints as 0x000000FF.
        r.AppendLine($"Camera: {Camera.Status}, last error 0x{Camera.LastError:X8}");
        r.AppendLine($"Frame ring: {Ring.OpenedName ?? "not open"}, state {Ring.State}, consumer {Ring.ConsumerActive}, frames delivered {Ring.FramesDelivered}");
        // Peers is read once and used for both the count and the loop.
        var peers = Link.Peers;
        r.AppendLine($"Phones: {peers.Count}");
        foreach (var p in peers)
            r.AppendLine($"  {p.Name} ({p.Model}, app {p.App}): {p.Transport}, RTT {p.RttMicros / 1000.0:0.0} ms, webcam {Webcam.StateOf(p)?.State ?? "-"}");
        r.AppendLine($"Mic: {MicStream.Url}, " + (Webcam.Mic is { } mic ? $"players {mic.Clients}, receiving {mic.Receiving}" : "port in use"));
        r.AppendLine(Adb is null ? "adb: off" : $"adb: {Adb.AdbPath ?? "not found"}");
        // With adb off, the empty collection makes this loop do nothing.
        foreach (var d in Adb?.Devices ?? [])
            r.AppendLine($"  {d.Serial}: {d.RawState}, reverse {d.Forwarded}");
        // The firewall check is the only awaited step.
        r.AppendLine($"Firewall rule: {await FirewallHelper.RuleExistsAsync(AppName)}");
        r.AppendLine($"Log: {PhoneLinkLog.FilePath}");
        return r.ToString();
    }

    /// <summary>Opens the Windows Camera app to try the camera.</summary>
    public static void OpenWindowsCamera()
    {
        // The camera URI is opened through the shell; a failed launch surfaces as Win32Exception,
        // which is logged instead of thrown.
        try { Process.Start(new ProcessStartInfo("microsoft.windows.camera:") { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception ex) { PhoneLinkLog.Error("open Windows Camera", ex); }
    }

    public async ValueTask DisposeAsync()
    {
        // The flag turns a second call into a no-op.
        if (_disposed) return;
        _disposed = true;
        // Adb goes first because it is tied to the host's port. The null checks cover the case
        // where StartAsync never ran.
        Adb?.Dispose();
        if (Link is not null) await Link.DisposeAsync();
        Webcam?.Dispose();
        Webcam?.Mic?.Dispose();
        Ring.Dispose();
        Camera.Dispose();
        _identity?.Dispose();
    }
}
