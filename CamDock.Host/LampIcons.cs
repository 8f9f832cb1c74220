using System.Drawing;
using System.Drawing.Drawing2D;
using CamDock.Host.Services;

namespace CamDock.Host;

/// <summary>Round lamps that show the camera state in the tray and the window icon.</summary>
public static class LampIcons
{
    /// <summary>A lamp coloured for <paramref name="state"/>, edged so it shows on a dark or light taskbar.</summary>
    public static Bitmap LampBitmap(LampState state, bool dark, int size)
    {
        Color fill = state switch
        {
            LampState.Live => Color.FromArgb(0xE5, 0x39, 0x35),
            LampState.Paused => Color.FromArgb(0xF2, 0xB2, 0x33),
            LampState.Reconnecting => Color.FromArgb(0x4C, 0xA0, 0xE8),
            _ => Color.FromArgb(0x9A, 0xA0, 0xA6),
        };
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float edge = Math.Max(1f, size / 16f);
        var box = new RectangleF(edge, edge, size - 2 * edge - 1, size - 2 * edge - 1);
        using (var brush = new SolidBrush(fill)) g.FillEllipse(brush, box);
        using (var pen = new Pen(dark ? Color.FromArgb(0xF0, 0xF0, 0xF0) : Color.FromArgb(0x20, 0x20, 0x20), edge))
            g.DrawEllipse(pen, box);
        return bmp;
    }
}
