using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Mint.Client;

/// <summary>
/// Local state: the licence file, the trial's first run, a forward-only clock
/// and a few small install records. Deliberately no tamper-proofing to speak of.
/// </summary>
internal sealed class LocalStore
{
    private readonly string _dir;
    private readonly string? _registryKey;
    private State _state;
    private readonly object _gate = new();

    public LocalStore(MintOptions options)
    {
        // The default is LocalApplicationData\{Product}\Mint.
        _dir = options.DataDirectory
               ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), options.Product, "Mint");
        // Null gives a per-product default key, while an empty string turns the registry record
        // off entirely.
        _registryKey = options.TrialRegistryKey ?? $@"Software\Mint\{options.Product}";
        Directory.CreateDirectory(_dir);
        // This runs after the directory exists, so later saves have somewhere to write.
        _state = Load();
    }

    private string StatePath => Path.Combine(_dir, "state.json");
    public string LicencePath => Path.Combine(_dir, "licence.mint");

    // -- The licence itself (the file the user pastes or drops) -------------

    public string? ReadLicence()
        => File.Exists(LicencePath) ? File.ReadAllText(LicencePath).Trim() : null;

    public void WriteLicence(string token)
    {
        File.WriteAllText(LicencePath, token);
        // A new licence lifts any earlier block.
        _state.Blocked = null;
        Save();
    }

    public void DeleteLicence(string? blockedReason)
    {
        if (File.Exists(LicencePath))
        {
            File.Delete(LicencePath);
        }
        // This is recorded even when there was no file to delete, and null clears a previous
        // block.
        _state.Blocked = blockedReason;
        Save();
    }

    public string? Blocked => _state.Blocked;

    // -- A clock that only moves forwards ------------------------------------

    public DateTimeOffset Now(DateTimeOffset clock)
    {
        DateTimeOffset? last = Parse(_state.LastSeen);

        // A clock set back, or standing still, gets the last time seen, so time never rewinds
        // here.
        if (last is { } seen && clock <= seen)
        {
            return seen;
        }

        // Saved at most once a minute: the guard does not need second-by-second precision, and this
        // is called on every check.
        if (last is null || clock - last.Value > TimeSpan.FromMinutes(1))
        {
            // The saved value can lag the returned time by up to a minute. After a restart the
            // floor may therefore sit slightly earlier.
            _state.LastSeen = Format(clock);
            Save();
        }
        return clock;
    }

    // -- The trial's first run, kept both in the state file and the registry --

    public DateTimeOffset TrialStart(DateTimeOffset now)
    {
        DateTimeOffset? file = Parse(_state.FirstRun);
        DateTimeOffset? registry = Parse(ReadRegistry());

        // The earlier date of the two: deleting one record restarts nothing.
        DateTimeOffset start = (file, registry) switch
        {
            ({ } f, { } r) => f < r ? f : r,
            ({ } f, _) => f,
            (_, { } r) => r,
            _ => now,
        };

        // Each record that is missing or later is rewritten to the earliest. On a first run both
        // records get now.
        if (file != start)
        {
            _state.FirstRun = Format(start);
            Save();
        }
        if (registry != start)
        {
            WriteRegistry(Format(start));
        }
        return start;
    }

    /// <summary>
    /// A corrupt or unreadable file starts over with empty state. The registry still holds the
    /// first run.
    /// </summary>
    private State Load()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State()
                : new State();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return new State();
        }
    }

    private void Save()
    {
        lock (_gate)
        {
            File.WriteAllText(StatePath, JsonSerializer.Serialize(_state));
        }
    }

    // -- Small records of their own beside the licence. A corrupt one is treated as none at all; losing either merely asks again. --

    private string InstallIdPath => Path.Combine(_dir, "install-id");
    private string PingPath => Path.Combine(_dir, "install-ping");
    private string CountingPath => Path.Combine(_dir, "install-counting");

    public string? ReadInstallId()
    {
        try
        {
            string text = File.ReadAllText(InstallIdPath).Trim().ToLowerInvariant();
            // Not trusted beyond shape: this id identifies nothing and only ever
            // describes itself. A damaged or invented file is no file.
            return MintClient.ValidInstallId(text) ? text : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public string GetOrCreateInstallId()
    {
        lock (_gate)
        {
            // Reading and creating under one lock means concurrent callers in this process get the
            // same id.
            if (ReadInstallId() is { } existing)
            {
                return existing;
            }
            string fresh = Guid.NewGuid().ToString("D").ToLowerInvariant();
            File.WriteAllText(InstallIdPath, fresh);
            return fresh;
        }
    }

    public (DateTimeOffset? At, string? State, string? Version) ReadLastPing()
    {
        try
        {
            // The layout is "time state version". Splitting into at most three parts keeps any
            // spaces inside the version. An empty or unparseable time gives a null At.
            string[] parts = File.ReadAllText(PingPath).Trim().Split(' ', 3);
            return (Parse(parts[0]), parts.Length > 1 ? parts[1] : null, parts.Length > 2 ? parts[2] : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, null, null);
        }
    }

    public void WriteLastPing(DateTimeOffset at, string state, string version)
    {
        lock (_gate)
        {
            File.WriteAllText(PingPath, $"{Format(at)} {state} {version}");
        }
    }

    public bool InstallCountingSetting
    {
        get
        {
            try
            {
                // Anything but exactly "off" counts as on, including a missing file.
                return File.ReadAllText(CountingPath).Trim() != "off";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return true;
            }
        }
        set
        {
            lock (_gate)
            {
                File.WriteAllText(CountingPath, value ? "on" : "off");
            }
        }
    }

    private string? ReadRegistry()
    {
        if (string.IsNullOrEmpty(_registryKey))
        {
            return null;
        }
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_registryKey);
        // A value stored with a non-string type reads as absent.
        return key?.GetValue("FirstRun") as string;
    }

    private void WriteRegistry(string value)
    {
        if (string.IsNullOrEmpty(_registryKey))
        {
            return;
        }
        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(_registryKey);
        key?.SetValue("FirstRun", value);
    }

    /// <summary>
    /// Whole seconds in UTC, so sub-second precision is lost on a round trip through Parse.
    /// </summary>
    private static string Format(DateTimeOffset t)
        => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without an offset is taken as UTC. Null or unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? Parse(string? text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset t)
            ? t
            : null;

    /// <summary>
    /// A per-machine, per-product reference: a hash of the Windows machine
    /// GUID (or the machine name where there is none), never the value itself.
    /// </summary>
    public static string MachineId(string product)
    {
        using RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? cryptography = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // Without MachineGuid the machine name is hashed instead, so renaming the machine changes
        // the reference.
        string raw = cryptography?.GetValue("MachineGuid") as string ?? Environment.MachineName;

        // Lowercased so the same value always gives the same reference,
        // whatever letter case it was read in.
        byte[] bytes = Encoding.UTF8.GetBytes("mint-machine-v1|" + product + "|" + raw.ToLowerInvariant());
        // The prefix and product keep references distinct per product. Changing either changes
        // every machine's id, and this yields 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Property names are the JSON keys in state.json. A renamed property reads back as null from
    /// existing files.
    /// </summary>
    private sealed class State
    {
        public string? FirstRun { get; set; }
        public string? LastSeen { get; set; }
        public string? Blocked { get; set; }
    }
}
