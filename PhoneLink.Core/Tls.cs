/*
 * Wraps a TCP connection in mutually authenticated TLS 1.3 for either end of a link. AcceptAsync
 * serves a socket that is already accepted, and ConnectAsync dials a host and port. Each presents
 * the local identity certificate, requires a certificate from the peer, and returns a
 * LinkConnection carrying the peer certificate's raw bytes. Both limit their work by
 * HandshakeTimeout linked to the caller's token. On any failure they dispose what they created and
 * rethrow.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PhoneLink.Core;

internal static class Tls
{
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);

    public static async Task<LinkConnection> AcceptAsync(TcpClient tcp, DeviceIdentity id, CancellationToken ct)
    {
        tcp.NoDelay = true;
        // Disposing the SslStream also closes the underlying network stream.
        var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The handshake stops at whichever comes first: the caller's cancellation or 10
            // seconds.
            timeout.CancelAfter(HandshakeTimeout);
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificateContext = SslStreamCertificateContext.Create(id.Certificate, new X509Certificate2Collection(), offline: true),
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                AllowRenegotiation = false,
                RemoteCertificateValidationCallback = (_, cert, _, _) => cert != null,
            }, timeout.Token).ConfigureAwait(false);
            var cert = ssl.RemoteCertificate
                ?? throw new AuthenticationException("No client certificate");
            return new LinkConnection(tcp, ssl, cert.GetRawCertData());
        }
        catch
        {
            ssl.Dispose();
            tcp.Dispose();
            throw;
        }
    }

    public static async Task<LinkConnection> ConnectAsync(string host, int port, DeviceIdentity id, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        // Stays null if the TCP connect fails, which is why the dispose below is null-conditional.
        SslStream? ssl = null;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(HandshakeTimeout);
            // One 10-second budget covers both the TCP connect and the handshake.
            await tcp.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            tcp.NoDelay = true;
            ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "phonelink",
                ClientCertificates = new X509CertificateCollection { id.Certificate },
                LocalCertificateSelectionCallback = (_, _, _, _, _) => id.Certificate,
                EnabledSslProtocols = SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, cert, _, _) => cert != null,
            }, timeout.Token).ConfigureAwait(false);
            var cert = ssl.RemoteCertificate
                ?? throw new AuthenticationException("No server certificate");
            return new LinkConnection(tcp, ssl, cert.GetRawCertData());
        }
        catch
        {
            ssl?.Dispose();
            tcp.Dispose();
            throw;
        }
    }
}
