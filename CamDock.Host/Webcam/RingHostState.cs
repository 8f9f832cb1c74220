/*
 * Declares the RingHostState values, None through Stopped, for the Webcam namespace.
 */
namespace CamDock.Host.Webcam;

public enum RingHostState { None, Live, Paused, Reconnecting, Waiting, Idle, Mirroring, Stopped }
