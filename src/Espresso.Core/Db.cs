/*
 * Stores the app's state in one SQLite file: a single settings row, one JSON row per rule,
 * schedule and profile, the history of holds, and power events. The constructor opens the
 * connection, creates any missing tables, closes holds left open and seeds defaults on first use.
 * Every statement is built by Cmd and runs under _gate, either through Run, Insert and Query or
 * through a lock taken around a whole transaction in Apply and SavePowerEvents. Changed fires
 * after settings, rule, schedule and profile writes, deletes and ClearHolds, but not after hold,
 * power-event or prune writes.
 */
using Microsoft.Data.Sqlite;

namespace Espresso.Core;

/// <summary>The one place that touches the file: settings, rules, schedules, profiles and the history.
///
/// One connection, opened once, touched only under one lock, so a single connection is the whole
/// coordination.</summary>
public sealed class Db : IDisposable
{
    readonly SqliteConnection _c;
    readonly object _gate = new();
    /// <summary>
    /// Cached on first read of Settings; callers change this object in place, and nothing reaches
    /// the file until SaveSettings.
    /// </summary>
    Settings? _settings;

    /// <summary>Settings, a rule, schedule or profile, or the history changed.</summary>
    public event Action? Changed;

    public Db(string? file = null)
    {
        Paths.EnsureDataDir();
        // A null file means the app's usual database path.
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file ?? Paths.DbFile }.ToString());
        _c.Open();
        Run("PRAGMA journal_mode=WAL");
        Run("""
            CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS rules (id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS schedules (id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS profiles (id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS holds (id INTEGER PRIMARY KEY AUTOINCREMENT, started INTEGER NOT NULL, ended INTEGER NOT NULL,
                open INTEGER NOT NULL DEFAULT 0, level INTEGER NOT NULL, source TEXT NOT NULL, reason TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS holds_started ON holds(started);
            CREATE TABLE IF NOT EXISTS power_events (at INTEGER NOT NULL, what TEXT NOT NULL, detail TEXT NOT NULL, down INTEGER NOT NULL, PRIMARY KEY (at, what));
            """);
        // A hold left open by a crash ended when the process did.
        Run("UPDATE holds SET open = 0 WHERE open = 1");

        // The marker is written only at the end of Seed, so seeding happens again on the next open
        // unless it got that far.
        if (Query("SELECT 1 FROM settings WHERE key = 'seeded'", _ => 1).Count == 0)
        {
            Seed();
        }
    }

    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Arguments bind by position to $0, $1 and so on: Cmd("... WHERE id = $0", 7) binds $0 to 7.
    /// Callers hold _gate while the command runs.
    /// </summary>
    SqliteCommand Cmd(string sql, params object?[] args)
    {
        var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        for (var k = 0; k < args.Length; k++) cmd.Parameters.AddWithValue("$" + k, args[k]);
        return cmd;
    }

    void Run(string sql, params object?[] args)
    {
        lock (_gate) { using var cmd = Cmd(sql, args); cmd.ExecuteNonQuery(); }
    }

    long Insert(string sql, params object?[] args)
    {
        // The rowid query runs in the same command under the lock, so no other insert on this
        // connection can come between the insert and the id it returns.
        lock (_gate) { using var cmd = Cmd(sql + "; SELECT last_insert_rowid();", args); return (long)cmd.ExecuteScalar()!; }
    }

    /// <summary>
    /// Rows are read into a list before the lock is released, so no reader stays open on the shared
    /// connection.
    /// </summary>
    List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] args)
    {
        lock (_gate)
        {
            using var cmd = Cmd(sql, args);
            using var rows = cmd.ExecuteReader();
            var list = new List<T>();
            while (rows.Read()) list.Add(read(rows));
            return list;
        }
    }

    // --- settings ---

    public Settings Settings
    {
        get
        {
            if (_settings != null) return _settings;
            var hit = Query("SELECT value FROM settings WHERE key = 'settings'", r => r.GetString(0));
            // A missing row gives null and unreadable JSON is swallowed; both fall through to
            // fresh defaults, which are cached but not written.
            try { _settings = hit.Count > 0 ? System.Text.Json.JsonSerializer.Deserialize<Settings>(hit[0]) : null; }
            catch (System.Text.Json.JsonException) { }
            return _settings ??= new Settings();
        }
    }

    public void SaveSettings()
    {
        Run("INSERT INTO settings (key, value) VALUES ('settings', $0) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            System.Text.Json.JsonSerializer.Serialize(Settings));
        Changed?.Invoke();
    }

    // --- rules, schedules, profiles ---

    List<T> All<T>(string table, Action<T, long> setId) where T : class =>
        Query($"SELECT id, json FROM {table} ORDER BY id", r => (Id: r.GetInt64(0), Json: r.GetString(1)))
            .Select(item =>
            {
                // A row whose JSON fails to parse or reads as null is dropped by OfType rather
                // than failing the whole list. The table's id is stamped on each object because
                // the stored JSON was serialized before the row had an id.
                try
                {
                    var value = System.Text.Json.JsonSerializer.Deserialize<T>(item.Json);
                    if (value == null) return null;
                    setId(value, item.Id);
                    return value;
                }
                catch (System.Text.Json.JsonException) { return null; }
            })
            .OfType<T>().ToList();

    /// <summary>
    /// Id 0 means not yet stored: a new rule is inserted, gets rowid 7 back, and Save(Rule) sets
    /// r.Id to 7. Any other id overwrites that row; an unknown id changes nothing.
    /// </summary>
    long Save<T>(string table, long id, T item)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(item);
        if (id == 0) id = Insert($"INSERT INTO {table} (json) VALUES ($0)", json);
        else Run($"UPDATE {table} SET json = $1 WHERE id = $0", id, json);
        Changed?.Invoke();
        return id;
    }

    /// <summary>
    /// Changed fires even when no row had that id.
    /// </summary>
    void Delete(string table, long id)
    {
        Run($"DELETE FROM {table} WHERE id = $0", id);
        Changed?.Invoke();
    }

    public List<Rule> Rules() => All<Rule>("rules", (r, id) => r.Id = id);
    public void Save(Rule r) => r.Id = Save("rules", r.Id, r);
    public void DeleteRule(long id) => Delete("rules", id);

    public List<Schedule> Schedules() => All<Schedule>("schedules", (s, id) => s.Id = id);
    public void Save(Schedule s) => s.Id = Save("schedules", s.Id, s);
    public void DeleteSchedule(long id) => Delete("schedules", id);

    public List<Profile> Profiles() => All<Profile>("profiles", (p, id) => p.Id = id);
    public void Save(Profile p) => p.Id = Save("profiles", p.Id, p);
    public void DeleteProfile(long id) => Delete("profiles", id);

    /// <summary>A profile decides which rules count and at which level. The rules themselves are untouched.</summary>
    public void Apply(Profile p)
    {
        // The monitor is re-entrant, so Rules() can take _gate again inside this block. Holding it
        // across the transaction keeps other statements off the connection until the commit.
        lock (_gate)
        {
            var rules = Rules();
            using var tx = _c.BeginTransaction();
            foreach (var rule in rules)
            {
                // Rules listed in the profile are enabled and all others disabled; a rule already
                // in the right state is not rewritten.
                var shouldEnable = p.Rules.Contains(rule.Id);
                if (rule.Enabled == shouldEnable) continue;
                rule.Enabled = shouldEnable;
                using var cmd = Cmd("UPDATE rules SET json = $1 WHERE id = $0", rule.Id, System.Text.Json.JsonSerializer.Serialize(rule));
                cmd.Transaction = tx;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        // Settings are saved after the lock is released, and that save raises the single Changed
        // for the whole change.
        Settings.Level = p.Level;
        Settings.ProfileId = p.Id;
        SaveSettings();
    }

    /// <summary>The defaults, written once when the file is first created.</summary>
    void Seed()
    {
        // Returns the rule after Save has filled in its id, so the profiles below can name rules
        // by id.
        Rule Add(Rule r) { Save(r); return r; }

        var network = Add(new() { Name = "Download or upload in progress", Kind = RuleKind.Network, Threshold = 0.5, SustainSeconds = 10, GraceSeconds = 60 });
        var cpu = Add(new() { Name = "Processor busy", Kind = RuleKind.Cpu, Threshold = 50, SustainSeconds = 30, GraceSeconds = 60 });
        var disk = Add(new() { Name = "Disk busy", Kind = RuleKind.Disk, Threshold = 5, SustainSeconds = 20, GraceSeconds = 60 });
        var sound = Add(new() { Name = "Sound is playing", Kind = RuleKind.Sound, SustainSeconds = 5, GraceSeconds = 60 });
        var display = Add(new() { Name = "A second screen is connected", Kind = RuleKind.Display, Level = Level.Display, GraceSeconds = 10 });
        var program = Add(new() { Name = "An app is full-screen", Kind = RuleKind.Program, Mode = ProgramMode.FullScreen, Level = Level.Display, SustainSeconds = 5, GraceSeconds = 30 });
        Save(new Profile { Name = "Working", Level = Level.Display, Rules = [sound.Id, program.Id] });
        Save(new Profile { Name = "Overnight job", Level = Level.System, Rules = [network.Id, cpu.Id, disk.Id] });
        Save(new Profile { Name = "Presentation", Level = Level.Display, Rules = [display.Id, program.Id] });
        Run("INSERT OR REPLACE INTO settings (key, value) VALUES ('seeded', '1')");
    }

    // --- history ---

    /// <summary>Starts a row for a hold that is still going and returns its id, so that it can be
    /// touched while it lasts and closed when it ends.</summary>
    public long OpenHold(long now, Level level, string source, string reason) =>
        Insert("INSERT INTO holds (started, ended, open, level, source, reason) VALUES ($0, $0, 1, $1, $2, $3)",
            now, (int)level, source, reason);

    /// <summary>
    /// With close false the row stays open and only its end time moves forward; with close true it
    /// is closed at now.
    /// </summary>
    public void TouchHold(long id, long now, bool close) =>
        Run("UPDATE holds SET ended = $1, open = $2 WHERE id = $0", id, now, close ? 0 : 1);

    /// <summary>
    /// Filters on ended rather than started, so a hold that began before since but ran past it is
    /// included.
    /// </summary>
    public List<Held> Holds(long since) => Query(
        "SELECT id, started, ended, level, source, reason FROM holds WHERE ended >= $0 ORDER BY started DESC",
        r => new Held(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), (Level)r.GetInt32(3), r.GetString(4), r.GetString(5)),
        since);

    /// <summary>
    /// Open rows are kept so that the id of a hold still running stays valid for TouchHold.
    /// </summary>
    public void ClearHolds()
    {
        Run("DELETE FROM holds WHERE open = 0");
        Changed?.Invoke();
    }

    /// <summary>
    /// (at, what) is the primary key and duplicates are ignored, so saving the same events again
    /// adds nothing. All inserts commit together.
    /// </summary>
    public void SavePowerEvents(IEnumerable<PowerEvent> events)
    {
        lock (_gate)
        {
            using var tx = _c.BeginTransaction();
            foreach (var e in events)
            {
                using var cmd = Cmd("INSERT OR IGNORE INTO power_events (at, what, detail, down) VALUES ($0, $1, $2, $3)",
                    Fmt.Unix(e.At), e.What, e.Detail, e.Down ? 1 : 0);
                cmd.Transaction = tx;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    public List<PowerEvent> PowerEvents(long since) => Query(
        "SELECT at, what, detail, down FROM power_events WHERE at >= $0 ORDER BY at DESC",
        r => new PowerEvent(Fmt.Local(r.GetInt64(0)), r.GetString(1), r.GetString(2), r.GetInt32(3) == 1), since);

    /// <summary>Keeps the file from growing without bound.</summary>
    public void Prune(long before)
    {
        // Open holds survive pruning whatever their age; both tables use the same cutoff.
        Run("DELETE FROM holds WHERE open = 0 AND ended < $0", before);
        Run("DELETE FROM power_events WHERE at < $0", before);
    }
}
