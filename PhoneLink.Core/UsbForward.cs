using System.Diagnostics;
using System.Security.Cryptography;

namespace PhoneLink.Core;

/// <summary>Per-device state as reported by `adb devices`.</summary>
public sealed record UsbDevice(
    string Serial,
    UsbDeviceState State,
    string RawState,   // "device" / "unauthorized" / "offline" / "no permissions"
    bool Forwarded);   // `adb reverse` rule currently set up for this device?

/// <summary>
/// USB reverse-proxy support:
///  - polls `adb devices` and sets up <c>adb reverse tcp:PhonePort tcp:listenPort</c> for every ready device
///    that has no rule from this instance yet;
///  - skips `emulator-xxxx` serials unless <see cref="OnlySerial"/> is set;
///  - with <see cref="OnlySerial"/> set, only that serial is considered.
/// adb executable: override → AppContext.BaseDirectory\adb.exe → AppContext.BaseDirectory\platform-tools\adb.exe
/// → adb.exe on %PATH% → ANDROID_HOME\platform-tools\adb.exe → ANDROID_SDK_ROOT\platform-tools\adb.exe
/// → %LOCALAPPDATA%\Android\Sdk\platform-tools\adb.exe.
/// </summary>
public sealed class AdbReverseHelper(int listenPort, string? adbPath = null) : IDisposable
{
    public int PhonePort { get; init; } = DefaultPhonePort;
    public const int DefaultPhonePort = 47600;

    private CancellationTokenSource? _cts;
    private readonly HashSet<string> _forwarded = new(StringComparer.Ordinal);

    public string AdbPath { get; } = adbPath ?? FindAdb();
    public string? OnlySerial { get; init; }          // only this serial is considered (null = no restriction)
    public bool Available => AdbPath is not null;

    /// <summary>Raised when the device list or the state of any listed device changes.</summary>
    public event Action<IReadOnlyList<UsbDevice>>? DevicesChanged;
    public IReadOnlyList<UsbDevice> Devices { get; private set; } = [];

    public static string? FindAdb()
    {
        List<string> candidates = [Path.Combine(AppContext.BaseDirectory, "adb.exe"),
                                   Path.Combine(AppContext.BaseDirectory, "platform-tools", "adb.exe")];
        // PATH entries may be quoted, so the quotes are trimmed before combining.
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            candidates.Add(Path.Combine(dir.Trim('"'), "adb.exe"));
        foreach (string v in new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" })
        {
            string? root = Environment.GetEnvironmentVariable(v);
            if (root is { Length: > 0 })
                candidates.Add(Path.Combine(root, "platform-tools", "adb.exe"));
        }
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Android", "Sdk", "platform-tools", "adb.exe"));
        return candidates.FirstOrDefault(File.Exists);
    }

    public void Start(TimeSpan? interval = null)
    {
        // Does nothing when adb was not found or polling is already running.
        if (!Available || _cts is not null) return;
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        TimeSpan every = interval ?? TimeSpan.FromSeconds(2);
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await PollOnceAsync(ct).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException) { PhoneLinkLog.Warn($"adb poll: {e.Message}"); }
                try { await Task.Delay(every, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    /// <summary>One `adb devices` pass (sets up reverse if needed, raises DevicesChanged only on a real change).</summary>
    public async Task<IReadOnlyList<UsbDevice>> PollOnceAsync(CancellationToken ct = default)
    {
        if (!Available) return [];
        var (code, output) = await RunAsync(["devices"], ct).ConfigureAwait(false);
        // A nonzero exit returns the previous list and raises no event.
        if (code != 0) return Devices; // adb broken this pass: keep the last known state

        var infos = ParseDevices(output);
        List<UsbDevice> list = [];
        foreach ((string serial, string state) in infos)
        {
            if (OnlySerial is not null && serial != OnlySerial) continue; // explicit device id wins over the emulator filter
            if (OnlySerial is null && serial.StartsWith("emulator-", StringComparison.Ordinal)) continue;
            var s = state switch
            {
                "device" => UsbDeviceState.Ready,
                "unauthorized" => UsbDeviceState.Unauthorized,
                "offline" => UsbDeviceState.Offline,
                _ => UsbDeviceState.Other,
            };
            bool forwarded;
            // Dispose may read and clear this set from another thread, so every access takes the
            // lock.
            lock (_forwarded) forwarded = _forwarded.Contains(serial);
            if (s == UsbDeviceState.Ready && !forwarded)
            {
                var (rc, ro) = await RunAsync(["-s", serial, "reverse", $"tcp:{PhonePort}", $"tcp:{listenPort}"], ct).ConfigureAwait(false);
                // Only a successful reverse is recorded, so a failed one is retried on the next
                // pass.
                if (rc == 0) { lock (_forwarded) _forwarded.Add(serial); forwarded = true; PhoneLinkLog.Info($"adb reverse ok for {serial}"); }
                else PhoneLinkLog.Warn($"adb reverse failed for {serial}: {ro.Trim()}");
            }
            list.Add(new UsbDevice(serial, s, state, forwarded));
        }
        // Keep only serials that are Ready in this pass, so an unplugged, offline or filtered-out
        // device gets `adb reverse` set up again when it next shows as ready.
        lock (_forwarded) _forwarded.IntersectWith(list.Where(d => d.State == UsbDeviceState.Ready).Select(d => d.Serial));

        // UsbDevice is a record, so != compares by value. Zip pairs by position, so the same
        // devices in a new order also count as a change.
        bool changed = list.Count != Devices.Count || list.Zip(Devices).Any(p => p.First != p.Second);
        Devices = list;
        if (changed) DevicesChanged?.Invoke(list);
        return list;
    }

    /// <summary>
    /// Parses `adb devices` output: device lines (first 2 tokens: serial, state),
    /// skipping banners and the `* daemon` noise lines.
    /// </summary>
    public static IReadOnlyList<(string Serial, string State)> ParseDevices(string output)
    {
        List<(string, string)> list = [];
        foreach (string raw in output.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("List of devices", StringComparison.Ordinal)) continue;
            if (line.StartsWith('*')) continue; // "* daemon not running; ..." banners
            // Only the first two tokens are kept, so "SER\tno permissions (...)" yields ("SER",
            // "no"), which maps to Other.
            string[] parts = line.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2) list.Add((parts[0], parts[1]));
        }
        return list;
    }

    private async Task<(int Code, string Output)> RunAsync(string[] args, CancellationToken ct)
    {
        ProcessStartInfo psi = new(AdbPath!)
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        using Process p = Process.Start(psi)!;
        // Both pipes are read before waiting for exit, so a full stdout or stderr buffer cannot
        // stall adb while this method waits.
        Task<string> so = p.StandardOutput.ReadToEndAsync(ct), se = p.StandardError.ReadToEndAsync(ct);
        using CancellationTokenSource to = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each adb call gets at most 15 seconds. On timeout or caller cancellation the process
        // tree is killed and OperationCanceledException is rethrown.
        to.CancelAfter(TimeSpan.FromSeconds(15));
        try { await p.WaitForExitAsync(to.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { try { p.Kill(entireProcessTree: true); } catch { } throw; }
        // Output is stdout followed by stderr, so failure logs include adb's error text.
        return (p.ExitCode, await so.ConfigureAwait(false) + await se.ConfigureAwait(false));
    }

    /// <summary>Tears down every reverse rule this instance set up (only what it owns, never another client's).</summary>
    public void Dispose()
    {
        // Polling is cancelled before the rule set is copied and cleared.
        _cts?.Cancel(); _cts = null;
        string[] serials;
        lock (_forwarded) { serials = [.. _forwarded]; _forwarded.Clear(); }
        foreach (string s in serials)
        {
            try
            {
                using Process p = Process.Start(new ProcessStartInfo(AdbPath!)
                {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
                    ArgumentList = { "-s", s, "reverse", "--remove", $"tcp:{PhonePort}" },
                })!;
                // Waits up to 1.5 seconds per device. A remove that is still running is left
                // running.
                p.WaitForExit(1500);
            }
            catch (Exception e) { PhoneLinkLog.Warn($"adb reverse --remove {s}: {e.Message}"); }
        }
    }
}

/// <summary>Base64url without padding.</summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string s)
    {
        string t = s.Replace('-', '+').Replace('_', '/');
        // Remainder 1 gets no padding, and FromBase64String then throws FormatException. A 32-byte
        // hash encodes to 43 characters, which is remainder 3, so one '=' is added back.
        switch (t.Length % 4)
        {
            case 2: t += "=="; break;
            case 3: t += "="; break;
        }
        return Convert.FromBase64String(t);
    }
}

/// <summary>Fingerprint / SAS / nonce / fixed-time compare helpers.</summary>
public static class PhoneLinkCrypto
{
    /// <summary>Fingerprint = Base64url(SHA-256(DER cert)), 43 characters.</summary>
    public static string Fingerprint(ReadOnlySpan<byte> certDer) => Base64Url.Encode(SHA256.HashData(certDer));

    /// <summary>shortId = first 16 characters of fingerprint.</summary>
    public static string ShortId(ReadOnlySpan<byte> certDer) => Fingerprint(certDer)[..16];

    /// <summary>SAS = bigendian(SHA256(pcCert || phoneCert || pcNonce || phoneNonce)[0..4]) mod 10^6, as six zero-padded digits.</summary>
    public static string ComputeSas(ReadOnlySpan<byte> pcCertDer, ReadOnlySpan<byte> phoneCertDer,
        ReadOnlySpan<byte> pcNonce, ReadOnlySpan<byte> phoneNonce)
    {
        using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Both sides must append in this exact order (PC cert, phone cert, PC nonce, phone nonce),
        // or the six digits will differ.
        h.AppendData(pcCertDer);
        h.AppendData(phoneCertDer);
        h.AppendData(pcNonce);
        h.AppendData(phoneNonce);
        Span<byte> d = stackalloc byte[32];
        h.GetHashAndReset(d);
        // The first 4 hash bytes are read big-endian, then reduced mod 10^6. For example, 00 0F 42
        // 40 is 1,000,000, which gives 0.
        uint n = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(d) % 1000000;
        // The value is zero-padded to six digits, so 4321 becomes "004321".
        return n.ToString("D6");
    }

    /// <summary>Display formatting: `847 903` (6 digits, grouped by 3).</summary>
    public static string FormatSas(string sas) =>
        sas.Length == 6 ? $"{sas[..3]} {sas[3..]}" : sas;

    /// <summary>
    /// 16 bytes is 128 random bits per nonce.
    /// </summary>
    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(16);

    /// <summary>Fixed-time string compare over the UTF-8 bytes.</summary>
    public static bool FixedTimeEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));
}
