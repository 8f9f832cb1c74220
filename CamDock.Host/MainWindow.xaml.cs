/*
 * Switches a single content host among four views that are created once and reused. Service events
 * can arrive on other threads, so they are marshalled onto the dispatcher, and most of them just
 * refresh whichever screen is showing. Closing the window only hides it. The window icon and DWM
 * caption follow the app theme, both when the native window is first created and on each theme
 * change.
 */
using System.Windows;
using CamDock.Host.Services;
using CamDock.Host.Views;
using PhoneLink.Core;

namespace CamDock.Host
{
    public partial class MainWindow : Window
    {
        private readonly CamDockService _svc;
        private readonly AddCameraView _add;
        private readonly PairView _pair;
        private readonly LiveView _live;
        private readonly FixView _fix;

        public AppScreen Current { get; private set; }

        public MainWindow(CamDockService svc)
        {
            _svc = svc;
            InitializeComponent();
            FlowDirection = CamDock.Host.Resources.L.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            _add = new AddCameraView(svc, this);
            _pair = new PairView(svc, this);
            _live = new LiveView(svc, this);
            _fix = new FixView(svc, this);

            svc.Link.PairingRequested += r => Dispatcher.BeginInvoke(() => _pair.OnPairingRequested(r));
            svc.Link.PairingFinished += r => Dispatcher.BeginInvoke(() => OnPairingFinished(r));
            svc.Link.PeerConnected += _ => Dispatcher.BeginInvoke(RefreshCurrent);
            svc.Link.PeerDisconnected += _ => Dispatcher.BeginInvoke(RefreshCurrent);
            svc.Link.InviteChanged += _ => Dispatcher.BeginInvoke(() => { if (Current == AppScreen.Pair) _pair.Refresh(); });
            svc.Pins.Changed += () => Dispatcher.BeginInvoke(RefreshCurrent);
            svc.Webcam.Changed += () => Dispatcher.BeginInvoke(() => { if (Current is AppScreen.Live or AppScreen.Fix) RefreshCurrent(); });
            if (svc.Webcam.Mic != null)
                svc.Webcam.Mic.Changed += () => Dispatcher.BeginInvoke(() => { if (Current == AppScreen.Live) RefreshCurrent(); });
            // Preview frames are passed straight to the live view on the raising thread, without
            // going through the dispatcher.
            svc.Webcam.Preview += f => _live.OnPreview(f);
            svc.Camera.StatusChanged += _ => Dispatcher.BeginInvoke(RefreshCurrent);
            if (svc.Adb is { }) svc.Adb.DevicesChanged += _ => Dispatcher.BeginInvoke(RefreshCurrent);
            App.Current.ThemeChanged += _ => ApplyChrome();

            // A --screen argument wins. Otherwise the window opens on AddCamera until a camera is
            // added, then on Pair while no pins exist, then on Live.
            if (App.StartScreen is { } scr) Navigate(scr);
            else Navigate(!svc.Settings.CameraAdded ? AppScreen.AddCamera : svc.Pins.All.Count == 0 ? AppScreen.Pair : AppScreen.Live);
        }

        public void Navigate(AppScreen s)
        {
            Current = s;
            // The pairing window stays open only while the Pair screen is shown, unless
            // --pairing-open forced it open.
            _svc.Link.PairingWindowOpen = s == AppScreen.Pair || App.PairingAlwaysOpen;
            Host.Content = s switch
            {
                AppScreen.AddCamera => _add,
                AppScreen.Pair => _pair,
                AppScreen.Live => _live,
                _ => _fix,
            };
            RefreshCurrent();
        }


        public void AfterCameraAdded() => Navigate(_svc.Pins.All.Count == 0 ? AppScreen.Pair : AppScreen.Live);

        private void OnPairingFinished(PairingRequest r)
        {
            _pair.OnPairingFinished(r);
            // A successful pairing moves on to Live only if the user is still on the Pair screen.
            if (r.Outcome == PairingOutcome.Paired && Current == AppScreen.Pair) Navigate(AppScreen.Live);
        }

        public void RefreshCurrent()
        {
            switch (Current)
            {
                case AppScreen.AddCamera: _add.Refresh(); Title = CamDock.Host.Resources.L.Get("Live_Title"); break;
                case AppScreen.Pair: _pair.Refresh(); Title = CamDock.Host.Resources.L.Get("Live_Title"); break;
                // The live title switches wording only while the ring host reports Live.
                case AppScreen.Live: _live.Refresh(); Title = _svc.Ring.State == global::CamDock.Host.Webcam.RingHostState.Live ? CamDock.Host.Resources.L.Get("Live_TitleLive") : CamDock.Host.Resources.L.Get("Live_Title"); break;
                case AppScreen.Fix: _fix.Refresh(); Title = CamDock.Host.Resources.L.Get("Live_Title") + " — " + CamDock.Host.Resources.L.Get("Fix_Title"); break;
            }
        }

        public void ShowAndActivate()
        {
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the app and service running with the window hidden.
            // Quitting goes through App.QuitAsync instead.
            e.Cancel = true;
            Hide();
            if (!_svc.Settings.TrayHintShown)
            {
                _svc.Settings.TrayHintShown = true;
                // The flag is set in memory before saving, so the hint is shown at most once per
                // session even when the save fails with an IOException.
                try { _svc.Settings.Save(); } catch (System.IO.IOException) { }
                App.Current.Tray?.ShowRunningHint();
            }
        }

        [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_CAPTION_COLOR = 35;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyChrome();
        }

        private void ApplyChrome()
        {
            var dark = App.Current.IsDark;
            using (var bmp = LampIcons.LampBitmap(LampState.Live, dark, 32))
            {
                var hicon = bmp.GetHicon();
                Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(hicon, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                TrayIcon.DestroyIcon(hicon);   // the bitmap source holds its own copy
            }
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Before the native window exists there is no handle, so only the icon is updated.
            // OnSourceInitialized calls this again once the handle exists.
            if (hwnd == System.IntPtr.Zero) return;
            int on = dark ? 1 : 0;
            // The last argument is the byte size of the int value.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, 4);
            int col = dark ? 0x131110 : 0xE7EBEC;
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref col, 4);
        }
    }
}
