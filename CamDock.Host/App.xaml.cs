/*
 * Starts the host: it reads command-line flags into static settings and service options, then uses
 * a named mutex and a named event so only one copy runs per session. It applies language and
 * theme, then starts the service. Unless running headless, it builds the main window and tray
 * icon, can start a snapshot loop, and starts a background listener that brings the window forward
 * when another launch signals. QuitAsync and OnExit both tear down the service.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Windows;
using CamDock.Host.Services;
using CamDock.Host.Views;
using PhoneLink.Core;
namespace CamDock.Host
{
    public partial class App : System.Windows.Application
    {
        public CamDockService Service { get; private set; } = null!;
        public TrayIcon? Tray { get; private set; }
        public static new App Current => (App)System.Windows.Application.Current;
        private System.Threading.Mutex? _single;
        private System.Threading.EventWaitHandle? _showSignal;

        public static bool StartHidden;
        public static bool Headless;
        public static bool PairingAlwaysOpen;
        public static AppScreen? StartScreen;
        public static bool? ThemeOverride;
        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            StartHidden = e.Args.Contains("--tray");
            Headless = e.Args.Contains("--headless");
            PairingAlwaysOpen = e.Args.Contains("--pairing-open");
            // Returns the token after flag n, or null when the flag is absent or is the last
            // argument. For example, "--screen live" gives "live", while a trailing "--screen"
            // alone gives null.
            string? Arg(string n) { var i = Array.IndexOf(e.Args, n); return i < 0 || i + 1 >= e.Args.Length ? null : e.Args[i + 1]; }
            StartScreen = Arg("--screen") switch { "add" => AppScreen.AddCamera, "pair" => AppScreen.Pair, "live" => AppScreen.Live, "fix" => AppScreen.Fix, _ => null };
            ThemeOverride = Arg("--theme") switch { "dark" => true, "light" => false, _ => null };
            Service = new CamDockService
            {
                LoopbackOnly = e.Args.Contains("--loopback"),
                NoUsb = e.Args.Contains("--no-usb"),
                UsbSerial = Arg("--usb-serial"),
                ProfileDir = Arg("--profile"),
            };

            // Owning the mutex on creation means first is false when another process in the same
            // session already holds this name.
            _single = new System.Threading.Mutex(true, "Local\\CamDock.Host.Single", out bool first);
            // Auto-reset, so each Set wakes exactly one waiting WaitOne and then clears itself.
            _showSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\CamDock.Host.Show");
            // A second launch asks the running copy to show its window, then exits without
            // starting the service.
            if (!first) { _showSignal.Set(); Shutdown(); return; }
            if (!string.IsNullOrEmpty(Service.Settings.Language))
                CamDock.Host.Resources.L.Culture = new System.Globalization.CultureInfo(Service.Settings.Language);
            // A --theme argument takes precedence over the saved setting.
            ApplyTheme(ThemeOverride ?? Service.Settings.IsDark());
            // If startup throws, the error is logged and shown, and the process exits with code 1.
            try { await Service.StartAsync(); }
            catch (Exception ex)
            {
                PhoneLinkLog.Error("start", ex);
                System.Windows.MessageBox.Show(ex.Message, "CamDock", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Shutdown(1); return;
            }
            if (PairingAlwaysOpen) Service.Link.PairingWindowOpen = true;
            try { Service.Settings.ApplyStartWithWindows(); }
            catch (Exception ex) { PhoneLinkLog.Error("autostart", ex); }

            // Not awaited, so startup continues while the camera is being added.
            if (Service.Settings.CameraAdded) _ = Service.Camera.AddAsync();

            // In headless mode there is no window, no tray icon and no show-signal listener.
            if (Headless)
            {
                PhoneLinkLog.Info("Headless mode");
                return;
            }

            var window = new MainWindow(Service);
            MainWindow = window;
            Tray = new TrayIcon(Service, window);

        if (!StartHidden) window.Show();

            var snapFile = Arg("--snapshot");
            if (snapFile != null) _ = SnapshotLoopAsync(window, snapFile);

            // Blocks a pool thread for the life of the process, marshalling each show signal to
            // the UI thread.
            _ = Task.Run(() =>
            {
                while (_showSignal.WaitOne())
                    Dispatcher.BeginInvoke(() => window.ShowAndActivate());
            });
        }


        /// <summary>
        /// Every two seconds this renders the window content to a PNG at device pixel size.
        /// Failures are logged and the loop keeps going.
        /// </summary>
        private static async Task SnapshotLoopAsync(System.Windows.Window w, string file)
        {
            while (true)
            {
                await Task.Delay(2000);
                try
                {
                    // Skips the frame when the content is not a FrameworkElement or has not been
                    // laid out yet.
                    if (w.Content is not System.Windows.FrameworkElement root || root.ActualWidth < 1) { PhoneLink.Core.PhoneLinkLog.Warn("snapshot: no content"); continue; }
                    var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(root);
                    // Converts layout units to pixels. For example, an ActualWidth of 800 at
                    // DpiScaleX 1.5 gives 1200 pixels.
                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)(root.ActualWidth * dpi.DpiScaleX), (int)(root.ActualHeight * dpi.DpiScaleY),
                        dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
                    var dv = new System.Windows.Media.DrawingVisual();
                    using (var dc = dv.RenderOpen())
                    {
                        // The background is painted first so transparent areas of the content come
                        // out with the window's background, or white if it has none.
                        dc.DrawRectangle(w.Background ?? System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, root.ActualWidth, root.ActualHeight));
                        // An absolute viewbox with no stretch and top-left alignment maps the
                        // content 1:1 onto the target rectangle.
                        dc.DrawRectangle(new System.Windows.Media.VisualBrush(root) { ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute, Viewbox = new System.Windows.Rect(0, 0, root.ActualWidth, root.ActualHeight), Stretch = System.Windows.Media.Stretch.None, AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Top }, null, new System.Windows.Rect(0, 0, root.ActualWidth, root.ActualHeight));
                    }
                    rtb.Render(dv);
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                    try { using var fs = System.IO.File.Create(file); enc.Save(fs); } catch (Exception ex) { PhoneLink.Core.PhoneLinkLog.Error("snapshot", ex); }
                }
                catch (Exception ex) { PhoneLink.Core.PhoneLinkLog.Error("snapshot", ex); }
            }
        }

        public bool IsDark { get; private set; }
        public event Action<bool>? ThemeChanged;

        public void ApplyTheme(bool dark)
        {
            // Requires that MergedDictionaries already has an entry at index 0. That slot is
            // swapped for the dark or light token dictionary.
            Resources.MergedDictionaries[0] = new ResourceDictionary { Source = new Uri(dark ? "Themes/Tokens.Dark.xaml" : "Themes/Tokens.Light.xaml", UriKind.Relative) };
            IsDark = dark;
            // MainWindow listens for this to redraw its icon and caption. Handlers run on the
            // thread that called ApplyTheme.
            ThemeChanged?.Invoke(dark);
        }

        public async Task QuitAsync()
        {
            Tray?.Dispose();
            await Service.DisposeAsync();
            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Runs on every exit path, including after QuitAsync. The wait is capped at 2000 ms so
            // exit cannot stall on disposal, and any errors are swallowed.
            try { Service.DisposeAsync().AsTask().Wait(2000); } catch { }
            _single?.Dispose();
            base.OnExit(e);
        }
    }
}
