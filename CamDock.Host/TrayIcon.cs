/*
 * Shows a notification-area icon whose picture follows the frame ring's state and offers Open and
 * Quit. The constructor subscribes to webcam changes and theme changes. Each of these triggers
 * Refresh, which maps the ring state to a lamp, draws a 32-pixel bitmap and swaps in a new icon
 * handle. Dispose unsubscribes and frees the last handle.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CamDock.Host.Resources;
using CamDock.Host.Services;
using CamDock.Host.Webcam;

namespace CamDock.Host;

/// <summary>The notification-area icon: a lamp for the camera state, Open and Quit.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly CamDockService _svc;
    private readonly MainWindow _window;
    private readonly NotifyIcon _icon;
    /// <summary>
    /// This is the native handle behind the current icon. This class owns it and destroys it when
    /// it is replaced or on Dispose.
    /// </summary>
    private IntPtr _hicon;

    public TrayIcon(CamDockService svc, MainWindow window)
    {
        _svc = svc;
        _window = window;
        var menu = new ContextMenuStrip();
        menu.Items.Add(L.Get("Tray_Open"), null, (_, _) => window.ShowAndActivate());
        menu.Items.Add(L.Get("Tray_Quit"), null, async (_, _) => await App.Current.QuitAsync());
        _icon = new NotifyIcon { Text = CamDockService.AppName, ContextMenuStrip = menu };
        _icon.DoubleClick += (_, _) => window.ShowAndActivate();
        // svc.Webcam must already exist, so this is built after StartAsync.
        svc.Webcam.Changed += OnChanged;
        App.Current.ThemeChanged += OnThemeChanged;
        Refresh();
        _icon.Visible = true;
    }

    /// <summary>
    /// Refresh is queued on the window's dispatcher instead of running on the thread that raised
    /// the event.
    /// </summary>
    private void OnChanged() => _window.Dispatcher.BeginInvoke(Refresh);
    private void OnThemeChanged(bool dark) => Refresh();

    private void Refresh()
    {
        // Any ring state other than Live, Paused or Reconnecting shows the Ready lamp.
        var state = _svc.Ring.State switch
        {
            RingHostState.Live => LampState.Live,
            RingHostState.Paused => LampState.Paused,
            RingHostState.Reconnecting => LampState.Reconnecting,
            _ => LampState.Ready,
        };
        using var bmp = LampIcons.LampBitmap(state, App.Current.IsDark, 32);
        // GetHicon handles are not freed with the bitmap. The old handle is kept until the new
        // icon is set and then destroyed, otherwise each refresh would leak one handle.
        IntPtr old = _hicon;
        _hicon = bmp.GetHicon();
        _icon.Icon = System.Drawing.Icon.FromHandle(_hicon);
        if (old != IntPtr.Zero) DestroyIcon(old);
    }

    /// <summary>Tells the user, once, that closing the window leaves the program running here.</summary>
    public void ShowRunningHint() =>
        _icon.ShowBalloonTip(4000, CamDockService.AppName, L.Get("Tray_Running"), ToolTipIcon.Info);

    public void Dispose()
    {
        _svc.Webcam.Changed -= OnChanged;
        App.Current.ThemeChanged -= OnThemeChanged;
        _icon.Visible = false;
        _icon.Dispose();
        if (_hicon != IntPtr.Zero) DestroyIcon(_hicon);
        _hicon = IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    internal static extern bool DestroyIcon(IntPtr handle);
}
