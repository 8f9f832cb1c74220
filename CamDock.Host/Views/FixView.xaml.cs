/*
 * Builds a troubleshooting checklist from live service state: five checks run in a fixed order,
 * and only the first failing check that has an action gets a button. Refresh rebuilds the Steps
 * panel from scratch on every call. The firewall result is the only cached value. It is refreshed
 * in the background when the view becomes visible, or when Refresh finds the cache older than 15
 * seconds, and each refresh calls Refresh again once it completes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PhoneLink.Core;
using CamDock.Host.Resources;
using CamDock.Host.Services;
using CamDock.Host.Webcam;

namespace CamDock.Host.Views;

/// <summary>One pass that says what works and walks through what doesn't.</summary>
public partial class FixView : UserControl
{
    enum Check { Unknown, Pass, Fail }

    private readonly CamDockService _svc;
    private readonly MainWindow _win;
    /// <summary>
    /// Null until the first firewall check finishes, which makes the firewall row Unknown unless a
    /// Wi-Fi peer exists.
    /// </summary>
    private bool? _firewallOk;
    /// <summary>
    /// Starts at DateTime's default minimum, so the first Refresh always starts a check.
    /// </summary>
    private DateTime _firewallCheckedAt;

    public FixView(CamDockService svc, MainWindow win)
    {
        _svc = svc;
        _win = win;
        InitializeComponent();
        IsVisibleChanged += (_, _) => { if (IsVisible) CheckFirewallAsync(); };
    }

    private async Task CheckFirewallAsync()
    {
        _firewallOk = await FirewallHelper.RuleExistsAsync(CamDockService.AppName);
        _firewallCheckedAt = DateTime.UtcNow;
        Refresh();
    }

    /// <summary>Recompute from live state.</summary>
    public void Refresh()
    {
        // The timestamp is stamped before the check starts, so further Refresh calls within 15
        // seconds don't start duplicates. The completed check then calls Refresh again with the
        // timestamp still fresh, so it doesn't loop.
        if (DateTime.UtcNow - _firewallCheckedAt > TimeSpan.FromSeconds(15))
        {
            _firewallCheckedAt = DateTime.UtcNow;
            CheckFirewallAsync();
        }
        var mod = _svc.Webcam;
        var peers = _svc.Link.Peers;
        var active = mod.ActivePeer;
        var phone = active is null ? null : mod.StateOf(active);
        var wifi = peers.Any(p => p.Transport == LinkTransport.Wifi);

        // Fail only when the phone reports reason "busy"; any other non-live, non-paused state
        // stays Unknown.
        var camera = phone is null ? Check.Unknown
            : phone.State is "live" or "paused" ? Check.Pass
            : phone.Reason == "busy" ? Check.Fail : Check.Unknown;
        var phoneSeen = peers.Count > 0 ? Check.Pass : Check.Unknown;
        // A Wi-Fi peer counts as a pass even if the rule lookup returned false.
        var firewall = wifi || _firewallOk == true ? Check.Pass
            : _firewallOk == false ? Check.Fail : Check.Unknown;
        // Fails only when the phone says "live" but no picture is flowing.
        var picture = mod.PictureFlowing ? Check.Pass
            : phone?.State == "live" ? Check.Fail : Check.Unknown;
        var added = _svc.Camera.Status == CameraStatus.Added ? Check.Pass : Check.Fail;

        // Row order decides which failure gets the action button.
        var rows = new (Check State, string Text, string? Action, Action? OnAction)[]
        {
            (camera,    L.Get("Fix_Camera"),   L.Get("Fix_OpenPhone"), null),
            (phoneSeen, L.Get("Fix_Wifi"),     L.Get("Fix_UseUsb"),
                () => _win.Navigate(AppScreen.Pair)),
            (firewall,  L.Get(firewall == Check.Fail ? "Fix_FirewallBad" : "Fix_FirewallOk"),
                            L.Get("Fix_Allow"), AllowFirewall),
            (picture,   L.Get("Fix_Picture"),  L.Get("Fix_UseUsb"),
                () => _win.Navigate(AppScreen.Pair)),
            (added,     L.Get("Fix_Added"),    L.Get("Fix_AddCamera"),
                () => _win.Navigate(AppScreen.AddCamera)),
        };

        Steps.Children.Clear();
        bool reportedFirstFail = false;
        for (int i = 0; i < rows.Length; i++)
        {
            var (state, text, action, onAction) = rows[i];

            // Everything after the first failure is unknown, not failed.
            if (reportedFirstFail) state = Check.Unknown;
            // The camera row has no callback, so if it fails it shows no button, yet it still
            // turns every later row Unknown.
            bool pinpoint = state == Check.Fail && !reportedFirstFail && onAction != null;
            if (state == Check.Fail) reportedFirstFail = true;

            // Separators go between rows only, so five rows get four rules.
            if (i > 0) Steps.Children.Add(new System.Windows.Controls.Border { Style = (Style)FindResource("Rule"), Margin = new Thickness(0) });
            Steps.Children.Add(Row(state, text, pinpoint ? action : null, onAction));
        }
    }

    private FrameworkElement Row(Check state, string text, string? action, Action? onAction)
    {
        var row = new DockPanel { MinHeight = 46, LastChildFill = true };

        var icon = new TextBlock
        {
            Style = (Style)FindResource("Icon"),
            FontSize = 20,
            Margin = new Thickness(0, 0, 14, 0),
        };
        (icon.Text, icon.Foreground) = state switch
        {
            Check.Pass => ("\uEC61", (Brush)FindResource("SuccessBrush")),
            Check.Fail => ("\uEB90", (Brush)FindResource("ErrorBrush")),
            _          => ("\uEA3A", (Brush)FindResource("MutedBrush")),
        };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);

        if (action != null && onAction != null)
        {
            var btn = new Button
            {
                Style = (Style)FindResource("PrimaryButton"),
                Content = action,
                Margin = new Thickness(8, 6, 0, 6),
                MinHeight = 36,
                Padding = new Thickness(14, 0, 14, 0),
            };
            btn.Click += (_, _) => onAction();
            DockPanel.SetDock(btn, Dock.Right);
            row.Children.Add(btn);
        }

        // Added last so LastChildFill stretches the text between the icon and the button.
        row.Children.Add(new TextBlock
        {
            Text = text,
            Style = (Style)FindResource("Body"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    private async void AllowFirewall()
    {
        // An unavailable process path is passed on as an empty string.
        string exe = Environment.ProcessPath ?? "";
        // The helper's result replaces the cached state directly, without resetting the 15-second
        // timestamp.
        _firewallOk = await FirewallHelper.AddRuleElevatedAsync(CamDockService.AppName, exe);
        Refresh();
    }

    private async void OnCopy(object sender, RoutedEventArgs e)
    {
        var report = await _svc.BuildSupportReportAsync();
        // If the clipboard throws COMException, the label stays unchanged but is still reset after
        // the delay.
        try { Clipboard.SetText(report); CopyText.Text = L.Get("Fix_Copied"); }
        catch (System.Runtime.InteropServices.COMException) { }
        await Task.Delay(2000);
        CopyText.Text = L.Get("Fix_Copy");
    }

    private void OnTestCamera(object sender, RoutedEventArgs e) => CamDockService.OpenWindowsCamera();
    private void OnBack(object sender, RoutedEventArgs e) => _win.Navigate(AppScreen.Live);
}
