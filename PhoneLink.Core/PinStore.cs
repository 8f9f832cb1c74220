/*
 * Keeps the set of pinned devices in memory, keyed by fingerprint, and mirrors it to a JSON file.
 * The constructor loads the file once. Pin, Unpin and Touch change the dictionary and rewrite the
 * whole file under one lock, and every reader takes the same lock. Changed fires after Pin and
 * after an Unpin that removed something, but not after Touch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PhoneLink.Core;

public sealed class PinStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    readonly object _gate = new();
    /// <summary>
    /// Ordinal keys, so fingerprints match only when they are exactly equal. If the file holds the
    /// same fingerprint twice, the later entry wins.
    /// </summary>
    readonly Dictionary<string, PinnedDevice> _pins = new(StringComparer.Ordinal);
    readonly string _path;

    public PinStore(string path)
    {
        _path = path;
        // A null path gives a memory-only store, and Save then writes nothing.
        if (path != null && File.Exists(path))
        {
            try
            {
                // A JSON null loads as an empty list. Only malformed JSON is caught here, so an
                // unreadable file still throws out of the constructor.
                foreach (var p in JsonSerializer.Deserialize<List<PinnedDevice>>(File.ReadAllText(path), Json) ?? new())
                    _pins[p.Fingerprint] = p;
            }
            catch (JsonException)
            {
                // Corrupt file: keep it for forensics instead of silently forgetting every trusted phone.
                File.Copy(path, path + ".bad", overwrite: true);
            }
        }
    }

    public static PinStore OpenDefault() => new(Path.Combine(DeviceIdentity.DefaultDirectory, "pins.json"));

    public bool IsPinned(string fingerprint)
    {
        lock (_gate) return _pins.ContainsKey(fingerprint);
    }

    public PinnedDevice? Get(string fingerprint)
    {
        lock (_gate) return _pins.GetValueOrDefault(fingerprint);
    }

    public IReadOnlyList<PinnedDevice> All
    {
        // Returns a copy sorted newest LastSeen first, so callers can iterate it without holding
        // the lock.
        get { lock (_gate) return _pins.Values.OrderByDescending(p => p.LastSeen).ToList(); }
    }

    public void Pin(PinnedDevice device)
    {
        lock (_gate)
        {
            _pins[device.Fingerprint] = device;
            Save();
        }
        // Raised after the lock is released, so handlers run outside it.
        Changed?.Invoke();
    }

    public bool Unpin(string fingerprint)
    {
        bool removed;
        lock (_gate)
        {
            removed = _pins.Remove(fingerprint);
            if (removed) Save();
        }
        if (removed) Changed?.Invoke();
        return removed;
    }

    public void Touch(string fingerprint, string? name = null)
    {
        lock (_gate)
        {
            // An unknown fingerprint is ignored, and nothing is saved.
            if (!_pins.TryGetValue(fingerprint, out var p)) return;
            p.LastSeen = DateTimeOffset.UtcNow;
            if (!string.IsNullOrEmpty(name)) p.Name = name;
            Save();
        }
    }

    void Save()
    {
        if (_path == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Write-then-swap so a crash mid-write can't truncate the whole trust store.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_pins.Values.ToList(), Json));
        File.Move(tmp, _path, overwrite: true);
    }

    public event Action? Changed;
}
