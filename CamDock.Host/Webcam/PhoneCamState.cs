namespace CamDock.Host.Webcam;

/// <summary>
/// What the phone camera is doing: its state, the reason for it and the current mode.
/// </summary>
public sealed class PhoneCamState
{
    /// <summary>
    /// The state is kept as a string, starting as "stopped".
    /// </summary>
    public string State { get; set; } = "stopped";
    public string? Reason { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; }
    public string? Session { get; set; }
    public bool Mirror { get; set; }
    public bool? ProOwned { get; set; }
    public bool Mic { get; set; }
    /// <summary>
    /// This is initialised in UTC when the object is created; the setter does not update it.
    /// </summary>
    public DateTime LastStateUtc { get; set; } = DateTime.UtcNow;
}
