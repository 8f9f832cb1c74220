/*
 * Drives the live tab. It paints preview frames that arrive on a background thread into a
 * WriteableBitmap, and it rebuilds the side panel from service state on each Refresh call.
 * OnPreview passes frames to the UI thread through two interlocked fields, so a burst of frames
 * queues only one dispatcher callback. Refresh reads the webcam, ring, link, pins and camera
 * status, then redraws the badge, messages, phone list, signal bars, figures and mic line. When
 * the stream is neither live nor paused, Refresh drops the bitmap, so the next frame builds a new
 * one. Buttons forward commands to the webcam service or navigate the main window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CamDock.Host.Resources;
using CamDock.Host.Services;
using CamDock.Host.Webcam;
using PhoneLink.Core;

namespace CamDock.Host.Views;

// "Live" — a 16:9 preview confirms the picture; the side panel shows the phones,
// the link quality and the phone-side controls.
public partial class LiveView : UserControl
{
    private readonly CamDockService _svc;
    private readonly MainWindow _win;
    /// <summary>
    /// Preview target. It is rebuilt when the frame size changes and cleared by Refresh when the
    /// stream stops or pauses.
    /// </summary>
    private WriteableBitmap? _bitmap;

    public LiveView(CamDockService svc, MainWindow win)
    {
        _svc = svc;
        _win = win;
        InitializeComponent();
    }

    /// <summary>
    /// Newest frame not yet drawn. The receiver thread writes it and the UI callback takes it.
    /// </summary>
    private PreviewFrame? _pending;
    /// <summary>
    /// Set to 1 while a dispatcher callback is queued but has not run yet.
    /// </summary>
    private int _previewQueued;

    /// <summary>
    /// Preview frames arrive on the receiver thread; the latest one wins while the UI
    /// is behind. Nothing is drawn while this tab is hidden.
    /// </summary>
    public void OnPreview(PreviewFrame f)
    {
        // The frame is stored before the flag is checked, so a callback that is already queued
        // draws this newer frame, and any older undrawn frame is dropped.
        Interlocked.Exchange(ref _pending, f);
        // If a callback is already pending, it will pick up the frame stored above.
        if (Interlocked.Exchange(ref _previewQueued, 1) == 1)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before the frame is taken, so a frame that arrives after this
            // point queues a new callback and is not left undrawn.
            Interlocked.Exchange(ref _previewQueued, 0);
            var frame = Interlocked.Exchange(ref _pending, null);
            // While the tab is hidden the frame is discarded, and the next frame to arrive while
            // it is visible is drawn.
            if (frame is null || !IsVisible)
            {
                return;
            }

            // A change in size, for example from 1280x720 to 1920x1080, allocates a new bitmap and
            // rebinds the brush to it.
            if (_bitmap is null || _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height)
            {
                _bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, null);
                Picture.Background = new ImageBrush(_bitmap) { Stretch = Stretch.Uniform };
            }

            // The stride is four bytes per pixel, for example 7680 bytes per row at 1920 wide, so
            // frame.Bgra must hold at least Width*Height*4 bytes.
            _bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Bgra, frame.Width * 4, 0);
        });
    }

    private void OnLeftSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Keeps the preview at 16:9 of the column width.
        var width = LeftColumn.ActualWidth - 6;
        // Before layout, or in a column of 6 pixels or less, the height is left as it was.
        if (width > 0)
        {
            // For example, a column of 646 gives 640, and 640*9/16 = 360.
            Picture.Height = Math.Round(width * 9 / 16);
        }
    }

    /// <summary>
    /// The zoom is tracked only here and is not read back from the phone; SetZoom keeps it between
    /// 1.0 and 5.0.
    /// </summary>
    private double _zoom = 1.0;

    /// <summary>
    /// Rebuilds every label and list from the current service state, so it can be called at any
    /// time and repeated calls do not pile up rows.
    /// </summary>
    public void Refresh()
    {
        var webcam = _svc.Webcam;
        var peer = webcam.ActivePeer;
        var st = peer is null ? null : webcam.StateOf(peer);
        var ring = _svc.Ring.State;
        var live = ring == RingHostState.Live;
        var paused = ring == RingHostState.Paused;

        PictureFrame.BorderBrush = live ? (Brush)FindResource("PrimaryBrush") : Brushes.Transparent;
        Glow.Opacity = live ? 0.35 : 0;
        // Leaving both live and paused shows the console background instead of the last frame.
        if (!live && !paused && _bitmap is not null)
        {
            _bitmap = null;
            Picture.Background = (Brush)FindResource("ConsoleBrush");
        }

        Badge.Visibility = peer is not null && (live || paused) ? Visibility.Visible : Visibility.Collapsed;
        BadgeText.Text = peer is null ? "" : L.Format(paused ? "Live_BadgePaused" : "Live_Badge", peer.Name);
        BadgeLamp.Fill = paused ? (Brush)FindResource("ConsoleMutedBrush") : (Brush)FindResource("PrimaryBrush");

        // The active peer, or else the first linked peer. It drives the message and the phone-side
        // controls even when nothing is streaming.
        var any = peer ?? _svc.Link.Peers.FirstOrDefault();
        // The first match wins: paused, then an active peer waiting for its picture, then any
        // connected phone, then no phone.
        PictureMessage.Text = live ? ""
            : paused ? L.Get("Live_Paused")
            : peer is not null ? L.Get("Live_WaitingPicture")
            : any is not null ? L.Format("Live_PhoneConnected", any.Name)
            : L.Get("Live_NoPhone");
        PictureMessage.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
        if (paused)
        {
            Picture.Background = (Brush)FindResource("ConsoleBrush");
            _bitmap = null;
        }

        // Ready / in-use line
        var added = _svc.Camera.Status == CameraStatus.Added;
        // If the camera has not been added, the line reads not ready whether or not a consumer is
        // active.
        ReadyText.Text = !added ? L.Get("Live_NotReady")
            : _svc.Ring.ConsumerActive ? L.Get("Live_InUse")
            : L.Get("Live_Ready");
        ReadyIcon.Foreground = added ? (Brush)FindResource("ConsoleSuccessBrush") : (Brush)FindResource("LampBrush");

        PhoneList.Children.Clear();
        // Pinned phones are matched by fingerprint against live peer ids; a pin with no match is
        // listed as not nearby. Rows follow the order of Pins.All, with a rule between them.
        var liveById = _svc.Link.Peers.ToDictionary(p => p.Id);
        var first = true;
        foreach (var pinned in _svc.Pins.All)
        {
            if (!first)
            {
                PhoneList.Children.Add(new Border { Style = (Style)FindResource("Rule") });
            }

            first = false;
            liveById.TryGetValue(pinned.Fingerprint, out var p);
            var pst = p is null ? null : webcam.StateOf(p);
            // A row's lamp is filled only for the active peer whose state is "live" while the ring
            // is live.
            var streaming = p is not null && pst?.State == "live" && peer?.Id == p.Id && live;
            // The round trip is shown in whole milliseconds with a minimum of 1; for example, 400
            // µs gives 0.4, which rounds to 0 and is shown as 1. A negative value shows 0.
            var sub = p is null
                ? L.Get("Live_NotNearby")
                : L.Format("Phone_Sub", Transport(p.Transport), p.RttMicros >= 0 ? Math.Max(1, (int)Math.Round(p.RttMicros / 1000.0)) : 0);
            PhoneList.Children.Add(PhoneRow(p?.Name ?? pinned.Name, sub, streaming));
        }

        // phone-side controls
        OnText.Text = any is null ? L.Get("Live_NoPhoneShort") : L.Format("Live_On", any.Name, Transport(any.Transport));
        // This is true only when a state exists and ProOwned is explicitly false; a missing state
        // leaves the controls enabled if a phone is present.
        var pro = (any is null ? null : webcam.StateOf(any))?.ProOwned == false;
        ProControls.IsEnabled = any is not null && !pro;
        ProControls.Opacity = ProControls.IsEnabled ? 1 : 0.45;
        ProLockedText.Visibility = pro ? Visibility.Visible : Visibility.Collapsed;

        // The webcam frame height is preferred, then the active peer's reported height; 2160 and
        // above shows "4K", 1080 shows "1080p", and 0 shows a dash.
        var res = webcam.FrameHeight > 0 ? webcam.FrameHeight : st?.Height ?? 0;
        QualityValue.Text = res >= 2160 ? "4K" : res > 0 ? $"{res}p" : "—";
        FpsValue.Text = live ? $"{webcam.FpsIn:0}" : "—";
        DelayValue.Text = live ? L.Format("Live_DelayValue", webcam.DelayMs) : "—";

        UpdateBars(peer);

        ZoomText.Text = L.Format("Live_Zoom", _zoom.ToString("0.0", L.Culture));
        PauseText.Text = L.Get(webcam.PcPaused ? "Live_Resume" : "Live_Pause");
        PauseIcon.Text = webcam.PcPaused ? "\uE768" : "\uE769";
        // The button stays enabled while the PC is paused even with no peer, so the user can still
        // resume.
        PauseButton.IsEnabled = peer is not null || webcam.PcPaused;

        RefreshMic(peer is not null ? webcam.StateOf(peer) : null);
    }

    private void RefreshMic(PhoneCamState? st)
    {
        var mic = _svc.Webcam.Mic;
        MicUrl.Text = MicStream.Url;
        // With no mic object, the port message is shown and the help is hidden.
        if (mic is null)
        {
            MicState.Text = L.Format("Mic_PortBusy", MicStream.Port);
            MicHelp.Visibility = Visibility.Collapsed;
            return;
        }

        MicHelp.Visibility = Visibility.Visible;
        // The first match wins: receiving, split by whether any clients are connected, then the
        // phone reporting its mic on, then off.
        MicState.Text = mic.Receiving ? L.Get(mic.Clients > 0 ? "Mic_LiveInObs" : "Mic_Live")
            : st?.Mic == true ? L.Get("Mic_Starting")
            : L.Get("Mic_OffOnPhone");
        MicState.Foreground = (Brush)FindResource(mic.Receiving ? "SuccessBrush" : "MutedBrush");
    }

    private async void OnCopyMicUrl(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            System.Windows.Clipboard.SetText(MicStream.Url);
        }
        catch
        {
            // If the clipboard call throws, the button label is left unchanged.
            return;
        }

        MicCopyText.Text = L.Get("Mic_Copied");
        // The label reads as copied for 1.5 s before it reverts.
        await Task.Delay(1500);
        MicCopyText.Text = L.Get("Mic_Copy");
    }

    private void UpdateBars(PeerContext? peer)
    {
        // The first child of Bars is kept; all other children are rebuilt on each call.
        while (Bars.Children.Count > 1)
        {
            Bars.Children.RemoveAt(1);
        }

        BarsLabel.Text = peer is null ? "" : Transport(peer.Transport);
        if (peer is null)
        {
            return;
        }

        // Integer division turns µs into ms; for example, 39999 µs gives 39 ms, which lights 4
        // bars.
        var ms = peer.RttMicros / 1000;
        // USB always lights 5 bars. Otherwise, under 15 ms lights 5, under 40 lights 4, under 80
        // lights 3, under 150 lights 2, and anything slower lights 1.
        var lit = peer.Transport == LinkTransport.Usb ? 5
            : ms < 0 ? 0 : ms < 15 ? 5 : ms < 40 ? 4 : ms < 80 ? 3 : ms < 150 ? 2 : 1;
        for (var i = 0; i < 5; i++)
        {
            Bars.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = 9,
                Height = 13,
                RadiusX = 2,
                RadiusY = 2,
                Margin = new System.Windows.Thickness(2, 0, 0, 0),
                Fill = i < lit ? (Brush)FindResource("ConsoleSuccessBrush") : (Brush)FindResource("ConsoleLineBrush"),
            });
        }
    }

    private FrameworkElement PhoneRow(string name, string sub, bool live)
    {
        var lamp = new System.Windows.Shapes.Ellipse
        {
            Width = 10,
            Height = 10,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new System.Windows.Thickness(2, 5, 12, 0),
        };
        // A live phone gets a filled lamp; every other phone gets an outlined one.
        if (live)
        {
            lamp.Fill = (Brush)FindResource("PrimaryBrush");
        }
        else
        {
            lamp.Stroke = (Brush)FindResource("MutedBrush");
            lamp.StrokeThickness = 1.6;
        }

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = name, Style = (Style)FindResource("Strong") });
        text.Children.Add(new TextBlock { Text = sub, Style = (Style)FindResource("Small"), Margin = new System.Windows.Thickness(0, 2, 0, 0) });
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        row.Children.Add(lamp);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Any transport other than USB is labelled as Wi-Fi.
    /// </summary>
    private static string Transport(LinkTransport t) => L.Get(t == LinkTransport.Usb ? "Transport_Usb" : "Transport_Wifi");

    private void OnTestCamera(object sender, System.Windows.RoutedEventArgs e)
    {
        CamDockService.OpenWindowsCamera();
    }

    private async void OnPause(object sender, System.Windows.RoutedEventArgs e)
    {
        await _svc.Webcam.SetPcPausedAsync(!_svc.Webcam.PcPaused);
    }

    private void OnFix(object sender, System.Windows.RoutedEventArgs e) => _win.Navigate(AppScreen.Fix);

    private void OnAddPhone(object sender, System.Windows.RoutedEventArgs e) => _win.Navigate(AppScreen.Pair);

    private async void OnFlip(object sender, System.Windows.RoutedEventArgs e) =>
        await _svc.Webcam.SendCommandAsync("flip");

    private async void OnZoomIn(object sender, System.Windows.RoutedEventArgs e) => await SetZoom(_zoom + 0.2);

    private async void OnZoomOut(object sender, System.Windows.RoutedEventArgs e) => await SetZoom(_zoom - 0.2);

    private async Task SetZoom(double z)
    {
        // Rounding to one decimal stops drift from repeated 0.2 steps; for example,
        // 1.0+0.2+0.2+0.2 gives 1.6000000000000003, which is stored as 1.6.
        _zoom = Math.Round(Math.Clamp(z, 1.0, 5.0), 1);
        // Refresh runs before the command is sent, so the label updates without waiting on the
        // phone.
        Refresh();
        await _svc.Webcam.SendCommandAsync("zoom", _zoom);
    }
}
