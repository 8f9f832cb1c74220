using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PhoneLink.Core;

/// <summary>
/// The device's long-lived identity: an ECDSA P-256 key pair wrapped in a self-signed X.509
/// certificate. The SHA-256 of the certificate's DER bytes is the trust anchor pinned on the
/// opposite side during pairing — no CA, no home-server.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    public X509Certificate2 Certificate { get; }
    public byte[] CertDer { get; }
    /// <summary>Base64url SHA-256 of the certificate DER — the pinned id.</summary>
    public string Fingerprint { get; }
    /// <summary>
    /// First 16 characters of the fingerprint, i.e. 96 bits of the SHA-256; only for display,
    /// pinning uses the full value.
    /// </summary>
    public string ShortId => Fingerprint[..16];
    /// <summary>CN of the certificate, used as a friendly display name on the peer.</summary>
    public string Name { get; }

    private DeviceIdentity(X509Certificate2 cert)
    {
        Certificate = cert;
        // RawData is the DER encoding, so the fingerprint hashes exactly the bytes the peer
        // receives in the TLS handshake.
        CertDer = cert.RawData;
        Fingerprint = PhoneLinkCrypto.Fingerprint(CertDer);
        Name = cert.GetNameInfo(X509NameType.SimpleName, false);
    }

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneLink");

    /// <summary>Loads identity.pfx from <paramref name="directory"/>, generating it on first run.</summary>
    public static DeviceIdentity LoadOrCreate(string? directory = null, string? deviceName = null)
    {
        directory ??= DefaultDirectory;
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "identity.pfx");

        // Several processes on one session start together on the first run and would each
        // decide the file is missing and mint their own identity.
        using var gate = new Mutex(false, "Local\\PhoneLink.identity");
        bool held = false;
        try
        {
            // Ten seconds bounds the wait; on timeout the code carries on without the mutex and
            // held stays false so nothing is released.
            try { held = gate.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { held = true; }

            if (File.Exists(path))
            {
                try
                {
                    // The PFX holds a long-lived private key, so it is wrapped with the Windows
                    // account's DPAPI.
                    byte[] wrapped = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                        DataProtectionScope.CurrentUser);
                    // Import reads the unwrapped PFX bytes, not the DPAPI blob stored on disk.
                    return new DeviceIdentity(Import(wrapped));
                }
                catch (CryptographicException)
                {
                    // An unreadable file, for instance one wrapped under another Windows account,
                    // is kept aside under a timestamped name and a new identity replaces it, which
                    // changes the fingerprint the peer pinned.
                    File.Move(path, path + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), true);
                }
            }

            using var fresh = CreateCertificate(deviceName ?? Environment.MachineName);
            byte[] pfx = fresh.Export(X509ContentType.Pfx);
            byte[] wrappedFresh = ProtectedData.Protect(pfx, Entropy, DataProtectionScope.CurrentUser);
            // Writing to a temp file and then moving it over the target means a reader never sees
            // a half-written identity.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, wrappedFresh);
            File.Move(tmp, path, true);
            // Imports from the in-memory PFX rather than the freshly created certificate so both
            // paths yield a certificate loaded the same way.
            return new DeviceIdentity(Import(pfx));
        }
        finally
        {
            if (held) gate.ReleaseMutex();
        }
    }

    /// <summary>Fresh, non-persisted identity — for integration tests.</summary>
    public static DeviceIdentity CreateEphemeral(string deviceName)
    {
        using var cert = CreateCertificate(deviceName);
        // Round-trips through PFX so the ephemeral certificate carries its key like a loaded one.
        return new DeviceIdentity(Import(cert.Export(X509ContentType.Pfx)));
    }

    internal static X509Certificate2 CreateCertificate(string deviceName)
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var dn = new X500DistinguishedNameBuilder();
        // A blank or whitespace name falls back to "PhoneLink" so the CN is never empty.
        dn.AddCommonName(string.IsNullOrWhiteSpace(deviceName) ? "PhoneLink" : deviceName);
        var req = new CertificateRequest(dn.Build(), ec, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
        // The two EKU OIDs are TLS server and client authentication, letting the same certificate
        // serve either end of the connection.
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1"), new("1.3.6.1.5.5.7.3.2") }, false));
        var now = DateTimeOffset.UtcNow;
        // Backdating one day tolerates a peer whose clock runs behind; twenty years keeps the
        // pinned certificate from expiring in use.
        return req.CreateSelfSigned(now.AddDays(-1), now.AddYears(20));
    }

    private static X509Certificate2 Import(byte[] pfx) =>
        X509CertificateLoader.LoadPkcs12(pfx, password: null, X509KeyStorageFlags.UserKeySet);

    public void Dispose() => Certificate.Dispose();

    /// <summary>
    /// Changing these bytes makes every existing identity.pfx fail to unwrap and be replaced.
    /// </summary>
    private static readonly byte[] Entropy = "PhoneLink.identity.v1"u8.ToArray();
}
