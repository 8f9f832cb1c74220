/*
 * Shows the camera status in the add view and registers the camera on click. Refresh sets the
 * button, the label and an optional problem text from the status. OnAdd awaits the add; on success
 * it saves the flag and hands off to the window, and otherwise it refreshes to show why.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CamDock.Host.Resources;
using CamDock.Host.Services;

namespace CamDock.Host.Views;

/// <summary>The "+" view: registers the virtual camera on request.</summary>
public partial class AddCameraView : UserControl
{
    private readonly CamDockService _svc;
    private readonly MainWindow _win;

    public AddCameraView(CamDockService svc, MainWindow win)
    {
        _svc = svc;
        _win = win;
        InitializeComponent();
    }

    public void Refresh()
    {
        var s = _svc.Camera.Status;
        // Disabled only while adding, so a second click cannot start another add.
        AddButton.IsEnabled = s != CameraStatus.Adding;
        AddLabel.Text = s == CameraStatus.Adding ? L.Get("Add_Adding") : L.Get("Add_Button");
        // Failed shows LastError as eight hex digits, e.g. 5 gives 0x00000005; other statuses give
        // null, which hides the line.
        string? problem = s switch
        {
            CameraStatus.NotRegistered => L.Get("Add_NotRegistered"),
            CameraStatus.NotSupported => L.Get("Add_NotSupported"),
            CameraStatus.Denied => L.Get("Add_Denied"),
            CameraStatus.Failed => L.Format("Add_Failed", $"0x{_svc.Camera.LastError:X8}"),
            _ => null,
        };
        Problem.Text = problem ?? "";
        Problem.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnAdd(object sender, RoutedEventArgs e)
    {
        if (await _svc.Camera.AddAsync() == CameraStatus.Added)
        {
            _svc.Settings.CameraAdded = true;
            // An I/O failure while saving is ignored so the window still moves on.
            try { _svc.Settings.Save(); } catch (IOException) { }
            _win.AfterCameraAdded();
        }
        else Refresh();
    }
}
