/*
 * Contracts for modules that plug into a peer link. Each module names a capability and a protocol
 * version and gets connect, channel and disconnect callbacks; a module may also take typed JSON
 * messages or advertise extra capabilities.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PhoneLink.Core;

public interface IPhoneLinkModule
{
    string CapabilityId { get; }
    int ProtocolVersion { get; }
    Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct);
    Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct);
    void OnPeerDisconnected(PeerContext peer);
}

public interface IPhoneLinkMessageHandler
{
    Task OnMessageAsync(PeerContext peer, string type, JsonElement message, CancellationToken ct);
}

public interface IPhoneLinkExtraCaps
{
    IReadOnlyDictionary<string, int> ExtraCaps { get; }
}
