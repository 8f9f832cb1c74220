/*
 * Lists the four states tracked for a USB-attached device.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Makaretu.Dns;

namespace PhoneLink.Core;

public enum UsbDeviceState
{
    Ready,
    Unauthorized,
    Offline,
    Other,
}
