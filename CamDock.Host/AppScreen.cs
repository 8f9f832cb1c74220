/*
 * Lists the four screens, AddCamera, Pair, Live and Fix, as one enum.
 */
namespace CamDock.Host;

public enum AppScreen { AddCamera, Pair, Live, Fix }
