/*
 * Shows the pairing screen: the code of the pending request, the outcome of the last one, a QR
 * code of the link's current invite, and a USB status line. The request events update _request and
 * _status and then call Refresh, which redraws everything from those fields and service state. The
 * QR code is regenerated only when the invite URI changes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CamDock.Host.Resources;
using CamDock.Host.Services;
using PhoneLink.Core;
using QRCoder;

namespace CamDock.Host.Views;

/// <summary>The pairing code plus a scannable QR of the current invite.</summary>
public partial class PairView : UserControl
{
    private readonly CamDockService _svc;
    private readonly MainWindow _win;
    /// <summary>
    /// The newest pending request, or null when none is pending.
    /// </summary>
    private PairingRequest? _request;
    /// <summary>
    /// The URI the current QR image encodes; keeping it skips regenerating the image on every
    /// Refresh.
    /// </summary>
    private string? _qrFor;
    /// <summary>
    /// The outcome text, where null hides the line. A new request clears it.
    /// </summary>
    private string? _status;

    public PairView(CamDockService svc, MainWindow win)
    {
        _svc = svc;
        _win = win;
        InitializeComponent();
    }

    /// <summary>A pairing request arrived; the newest one is shown.</summary>
    public void OnPairingRequested(PairingRequest r)
    {
        _request = r;
        _status = null;
        Refresh();
    }

    public void OnPairingFinished(PairingRequest r)
    {
        // A finish for a request other than the one shown is ignored, so it cannot clear a newer
        // code. When nothing is shown, any finish is reported.
        if (_request is not null && !ReferenceEquals(_request, r))
        {
            return;
        }

        _request = null;
        // A cancel from the phone is shown as the mismatch message, a cancel on the PC shows
        // nothing, and every other outcome falls to the rejected message.
        _status = r.Outcome switch
        {
            PairingOutcome.Paired => L.Format("Pair_Done", r.DeviceName),
            PairingOutcome.CancelledByPhone => L.Get("Pair_Mismatch"),
            PairingOutcome.CancelledOnPc => null,
            _ => L.Get("Pair_Rejected"),
        };
        Refresh();
    }

    public void Refresh()
    {
        BodyText.Text = L.Format("Pair_Body", _svc.PcName);
        CodeText.Text = _request?.DisplayCode ?? "––– –––";
        CodeText.Opacity = _request is null ? 0.35 : 1;
        CodeHint.Text = _request is null ? L.Get("Pair_Waiting") : L.Get("Pair_CodeHint");
        CancelButton.Visibility = _request is null ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Text = _status ?? "";
        StatusText.Visibility = _status is null ? Visibility.Collapsed : Visibility.Visible;
        // Back is offered only once at least one phone is pinned.
        BackButton.Visibility = _svc.Pins.All.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var invite = _svc.Link.CurrentInvite;
        if (_qrFor != invite.Uri)
        {
            _qrFor = invite.Uri;
            QrImage.Source = MakeQr(invite.Uri);
        }

        RefreshUsb();
    }

    private void RefreshUsb()
    {
        var adb = _svc.Adb;
        if (adb is null || !adb.Available)
        {
            UsbStatus.Text = L.Get("Usb_NoAdb");
            return;
        }

        var list = adb.Devices;
        // A ready device takes priority over an unauthorized one; if there is neither, the line
        // reads none.
        UsbStatus.Text = list.Any(d => d.State == UsbDeviceState.Ready) ? L.Get("Usb_Found")
            : list.Any(d => d.State == UsbDeviceState.Unauthorized) ? L.Get("Usb_Unauthorized")
            : L.Get("Usb_None");
    }

    private static BitmapImage MakeQr(string text)
    {
        using var gen = new QRCodeGenerator();
        // Error correction level M is used, and each module is drawn 8 pixels wide.
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8, new byte[] { 22, 24, 27 }, new byte[] { 255, 255, 255 });
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole stream during EndInit, and Freeze makes the image immutable and
        // usable from other threads.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(png);
        img.EndInit();
        img.Freeze();
        return img;
    }

    private void OnUsb(object sender, System.Windows.RoutedEventArgs e)
    {
        UsbPanel.Visibility = UsbPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        var adb = _svc.Adb;
        if (adb is not null && adb.Available)
        {
            // The poll is not awaited, so the RefreshUsb call below shows the device list as it is
            // now.
            _ = adb.PollOnceAsync();
        }

        RefreshUsb();
    }

    private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only the request is told to cancel; this handler leaves the view itself unchanged.
        _request?.Cancel();
    }

    private void OnBack(object sender, System.Windows.RoutedEventArgs e) => _win.Navigate(AppScreen.Live);
}
