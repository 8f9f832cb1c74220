namespace CamDock.Host.Webcam;

/// <summary>A BGRA frame for the preview window.</summary>
public sealed record PreviewFrame(byte[] Bgra, int Width, int Height);
