/*
 * Keeps the PC from sleeping by merging three sources into one decision on every tick: a session
 * started by hand, schedules whose window is open, and rules whose sensor condition has held long
 * enough. A background thread runs Tick at intervals, and commands call TickNow to run it at once;
 * the shared state is guarded by _gate. Database change notifications mark the cached rules and
 * schedules stale, so the next tick reloads them. Each hold is recorded in the database as a row
 * that is opened, refreshed and closed. The "then" of an ended session or rule is raised through
 * ActionDue, outside the lock, and only on a tick where nothing is left holding.
 */
namespace Espresso.Core;

/// Espresso's brain: holds the PC awake while a session runs, a schedule is
/// open or a rule's conditions are met, and nothing more.
public sealed class Engine : IDisposable
{
    private readonly Db _db;
    private readonly Power _power = new();
    private readonly Sensors _sensors = new();
    private readonly object _gate = new();
    /// <summary>
    /// Set to cut the loop's wait short. It resets automatically, so one Set releases one wait.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);

    private Thread? _thread;
    private volatile bool _running;
    /// <summary>
    /// Starts true so that the first tick loads rules and schedules.
    /// </summary>
    private bool _stale = true;

    private List<Rule> _rules = [];
    private List<Schedule> _schedules = [];
    /// <summary>
    /// Per-rule timing, keyed by rule id. It survives reloads, so a rule that is mid-sustain or
    /// mid-grace keeps its progress when the database changes.
    /// </summary>
    private readonly Dictionary<long, RuleState> _states = new();

    private Manual? _manual;
    private bool _paused;

    /// <summary>
    /// Key of the current hold row, as kind:id:level. An _holdId of 0 means no row is open, and
    /// _holdTouched is the TickCount64 of the last write.
    /// </summary>
    private string _holdKey = "";
    private long _holdId;
    private long _holdTouched;

    private Snapshot _snapshot = Snapshot.Idle;
    /// <summary>
    /// Signature of the last published snapshot, compared to decide whether Changed fires.
    /// </summary>
    private string _published = "";

    /// The latest decision changed.
    public event Action? Changed;

    /// A rule or a timed session ended and its "then" is due.
    public event Action<Then, string>? ActionDue;

    public Snapshot Now => _snapshot;
    public bool Running => _running;
    public bool Holding => _power.Holding;

    public Engine(Db db)
    {
        _db = db;
        // Only marks the cache stale and wakes the loop, so the reload happens inside the next
        // tick under the gate.
        db.Changed += () => { _stale = true; _wake.Set(); };
    }

    public void Start()
    {
        lock (_gate)
        {
            // A second Start is a no-op.
            if (_running) return;
            _running = true;
            _stale = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "Espresso engine" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            _running = false;
            // Releases power and clears all sources under the lock, before the thread is joined.
            Drop("stopped");
            thread = _thread;
            _thread = null;
        }
        _wake.Set();
        // The join is skipped when Stop runs on the engine thread itself, and otherwise waits at
        // most 3 s.
        if (thread != null && thread != Thread.CurrentThread) thread.Join(3000);
        // No tick runs after this, so listeners learn of the stop only from this Idle snapshot.
        Publish(Snapshot.Idle);
    }

    /// Let Windows sleep again, promptly. Caller holds the gate.
    private void Drop(string why)
    {
        var was = _power.Holding;
        _power.Release();
        _manual = null;
        _paused = false;
        _states.Clear();
        CloseHold();
        if (was) Log.Write($"Released: {why}. Windows sleeps as usual.");
    }

    // ---- Commands ----

    public void StartManual(Level level, DateTime? until, Then then = Then.Nothing)
    {
        if (!_running) return;
        lock (_gate)
        {
            // Keeps the original start time when the new session ends the same way: both
            // open-ended, or both with the same Until. Changing only the level keeps Started, but
            // changing the end from 14:00 to 15:00 resets it.
            var since = _manual is { } m && until.HasValue == m.Until.HasValue && (!until.HasValue || m.Until == until)
                ? m.Started : Clock.Now;
            // An open-ended session never ends by time, so its Then is forced to Nothing.
            _manual = new Manual
            {
                Level = level,
                Until = until,
                Then = until.HasValue ? then : Then.Nothing,
                Started = since
            };
            // Starting by hand cancels an earlier "Stop all".
            _paused = false;
            Log.Write($"Session started by hand: keeping awake {(until.HasValue ? $"until {until:HH:mm:ss}" : "until stopped")}, {Words.Of(level)}{(_manual.Then != Then.Nothing ? $", then {Words.Of(_manual.Then)}" : "")}.");
        }
        TickNow();
    }

    public void Extend(int minutes)
    {
        lock (_gate)
        {
            // Only a timed session can be extended. With no session, or an open-ended one, the
            // method returns without ticking.
            if (_manual is not { Until: { } until }) return;
            // Adds to the current end, not to now: a session ending at 14:00 extended by 30 lasts
            // until 14:30.
            _manual.Until = until.AddMinutes(minutes);
            Log.Write($"Session extended by {minutes} min, until {_manual.Until:HH:mm:ss}.");
        }
        TickNow();
    }

    /// Everything that was holding the PC awake is set aside until it next
    /// starts for itself.
    public void StopAll()
    {
        lock (_gate)
        {
            if (_manual != null) Log.Write("Session stopped by hand.");
            _manual = null;
            // Looks at the last published snapshot. The pause is set only if a schedule or rule
            // was holding then.
            if (_snapshot.Sources.Any(s => s.Kind != "manual"))
            {
                _paused = true;
                Log.Write("Schedules and rules set aside until they next start.");
            }
        }
        TickNow();
    }

    /// Forget that everything was stopped, so schedules and rules may start again.
    public void Resume()
    {
        lock (_gate) _paused = false;
        TickNow();
    }

    /// Espresso's one on-off.
    public void Toggle(Level level)
    {
        // Decides on the actual power hold rather than the snapshot, so any running source gets
        // stopped.
        if (_power.Holding) StopAll(); else StartManual(level, null);
    }

    /// Thinks again at once. The engine also ticks on its own, so nothing
    /// depends on this being called.
    public void TickNow()
    {
        if (!_running) return;
        // Runs the tick on the caller's thread. The wake then makes the loop tick again and
        // recompute its wait.
        Tick();
        _wake.Set();
    }

    // ---- The loop ----

    private void Loop()
    {
        // The loop must never die.
        while (_running)
        {
            var wait = 5000;
            // If a tick throws, the default 5 s wait is kept.
            try { wait = Tick(); }
            catch (Exception x) { Log.Write("Engine: " + x); }
            // At least 50 ms, so the loop never spins.
            _wake.WaitOne(Math.Max(50, wait));
        }
    }

    private int Tick()
    {
        var wait = 5000;
        Snapshot snapshot;
        (Then, string)? due = null;

        lock (_gate)
        {
            // Stop may have run between the wake and taking the lock.
            if (!_running) return wait;

            if (_stale)
            {
                _stale = false;
                _rules = _db.Rules();
                _schedules = _db.Schedules();
                // Drops timing for rules that were deleted from the database.
                foreach (var gone in _states.Keys.Except(_rules.Select(r => r.Id)).ToList()) _states.Remove(gone);
            }

            var settings = _db.Settings;
            var now = Clock.Now;
            var active = new List<Source>();
            var status = new Dictionary<long, string>();
            (Then, string)? fire = null;

            // A timed session that has run its time is over, and its "then" runs once.
            if (_manual?.Until is { } until && until <= now)
            {
                // The session has expired. Its "then" is held in fire, which the battery guard or
                // a still-active source can cancel.
                Log.Write("Timed session ended.");
                if (_manual.Then != Then.Nothing) fire = (_manual.Then, "The timed session has ended");
                _manual = null;
            }

            // The manual source goes first, and the first source picks the sentence, the hold
            // reason and the hold row.
            if (_manual != null)
                active.Add(new Source("manual", 0, "Started by hand", _manual.Level, _manual.Until, "", _manual.Started));

            // Rules and schedules. "Stop all" can set these aside.
            var scheduled = new List<Source>();
            // With Automatic off, no rule is judged and all rule timing is cleared below.
            var rules = settings.Automatic ? _rules.Where(r => r.Enabled).ToList() : [];
            Reading reading;

            if (rules.Count > 0)
            {
                // Only the sensors for the kinds in use are read. The process list is requested
                // only when some rule checks whether a program is running.
                reading = _sensors.Read(rules.Select(r => r.Kind).ToHashSet(), rules.Any(r => r.Kind == RuleKind.Program && r.Mode == ProgramMode.Running));

                foreach (var rule in rules)
                {
                    if (!_states.TryGetValue(rule.Id, out var state)) _states[rule.Id] = state = new RuleState();
                    var (isTrue, detail) = Judge(rule, reading);
                    var power = !rule.MainsOnly || reading.Mains;
                    // A mains-only rule counts as false on battery.
                    if (rule.MainsOnly && !power) isTrue = false;

                    if (isTrue)
                    {
                        state.FalseSince = null;
                        state.TrueSince ??= now;
                        // Sustain: with SustainSeconds 30 and true since 12:00:00, the rule turns
                        // on at the first tick at or after 12:00:30.
                        if (!state.Active && (now - state.TrueSince.Value).TotalSeconds >= rule.SustainSeconds)
                        {
                            state.Active = true;
                            Log.Write($"Rule on: {rule.Name} ({detail}).");
                        }
                    }
                    else
                    {
                        state.TrueSince = null;
                        if (state.Active)
                        {
                            state.FalseSince ??= now;
                            // Grace: with GraceSeconds 60 and false since 12:00:00, the rule turns
                            // off from 12:01:00. A mains-only rule on battery turns off at once.
                            if (!power || (now - state.FalseSince.Value).TotalSeconds >= rule.GraceSeconds)
                            {
                                state.Active = false;
                                state.FalseSince = null;
                                Log.Write($"Rule off: {rule.Name}{(power ? $" (not true for {rule.GraceSeconds} s)." : " (on battery).")}");
                                // The then is queued only when the rule ended with power available
                                // and nothing was paused. ??= keeps an earlier fire, so an expired
                                // session's then wins, and among rules the first in order wins.
                                if (rule.Then != Then.Nothing && power && !_paused)
                                    fire ??= (rule.Then, $"\"{rule.Name}\" has ended");
                            }
                        }
                    }

                    if (state.Active)
                        scheduled.Add(new Source("rule", rule.Id, rule.Name, rule.Level, null, detail));

                    // Status text puts the counting seconds after the first digit or parenthesis,
                    // which Stage cuts off for change detection.
                    status[rule.Id] = !power
                        ? "Waiting for mains power"
                        : state.Active
                            ? state.FalseSince is { } falseSince
                                ? $"Keeping the PC awake for another {Math.Max(0, rule.GraceSeconds - (int)(now - falseSince).TotalSeconds)} s (grace period; {detail})"
                                : $"Keeping the PC awake ({detail})"
                            : state.TrueSince is { } trueSince
                                ? $"True for {(int)(now - trueSince).TotalSeconds} s of {rule.SustainSeconds} ({detail})"
                                : $"Not true now ({detail})";
                }
                // Also removes timing for rules that are now disabled, so a re-enabled rule starts
                // its sustain over.
                foreach (var gone in _states.Keys.Except(rules.Select(r => r.Id)).ToList()) _states.Remove(gone);
            }
            else
            {
                _states.Clear();
                reading = new Reading();
                // Power is still read so the battery guard and the snapshot have mains and battery
                // values.
                Sensors.Power(reading);
            }

            // Each open schedule goes in front of the rules. Its start is taken as the end minus
            // the window length, read as minutes of the day. Start 1320 and End 360 give
            // (360-1320+1440)%1440 = 480 min, so it started 8 h before the end; 0 means a full
            // day.
            if (settings.Automatic)
                foreach (var s in _schedules.Where(s => s.Enabled))
                    if (s.OpenUntil(now) is { } end)
                        scheduled.Insert(0, new Source("schedule", s.Id, s.Name, s.Level, end, "", end.AddMinutes(-((s.End - s.Start + 1440) % 1440 == 0 ? 1440 : (s.End - s.Start + 1440) % 1440))));

            // After "Stop all", schedules and rules stay set aside until none of
            // them is active; then they may start again for themselves.
            if (_paused && scheduled.Count == 0) _paused = false;
            // While paused, rule timing still advances, but scheduled sources are left out of the
            // decision.
            if (!_paused) active.AddRange(scheduled);

            // The battery guard: left unplugged, a running session would drain the
            // machine flat. When the guard switches off, no "then" runs.
            var saving = settings.BatteryGuard && reading.HasBattery && !reading.Mains && reading.Battery < settings.BatteryPercent;
            // The guard acts only if something would hold or already holds. It ends a manual
            // session and cancels any then, while rule states stay as they are.
            if (saving && (active.Count > 0 || _power.Holding))
            {
                if (_power.Holding) Log.Write($"Battery guard: battery at {reading.Battery}%, below {settings.BatteryPercent}%. Switched off.");
                _manual = null;
                active.Clear();
                fire = null;
            }

            // ---- Decide ----
            DateTime? firstUntil = null;
            // With nothing active, the level stays System.
            var level = Level.System;
            string sentence;

            if (active.Count > 0)
            {
                // The highest Level among the sources wins, so one source that needs the screen
                // lifts the whole hold.
                level = active.Max(s => s.Level);
                var first = active[0];
                firstUntil = first.Until;

                // The text names only the first source, except in the rule case, which lists every
                // active rule with its detail.
                sentence = first.Kind switch
                {
                    "manual" => $"Awake {(first.Until is { } u ? $"until {ClockTime(u, now)}" : "until you stop it")} — {Words.Of(level)}",
                    "schedule" => $"Awake on schedule: {first.Name}, until {ClockTime(first.Until!.Value, now)} — {Words.Of(level)}",
                    _ => $"Awake because: {string.Join("; ", active.Where(s => s.Kind == "rule").Select(s => Words.LowerFirst(s.Name) + (s.Detail == "" ? "" : ", " + s.Detail)))} — {Words.Of(level)}"
                };
                var reason = first.Kind switch
                {
                    "manual" => first.Until is { } end
                        ? $"Espresso: kept awake until {end:HH:mm}, as asked"
                        : "Espresso: kept awake until stopped, as asked",
                    "schedule" => $"Espresso: schedule \"{first.Name}\" until {first.Until:HH:mm}",
                    _ => $"Espresso: rule \"{first.Name}\""
                } + (level == Level.Display ? " (screen kept on)" : " (screen may turn off)");

                if (!_power.Holding) Log.Write($"Holding: {sentence}");
                _power.Hold(level, reason);
                // Called on every holding tick; it opens a new row only when the key changes.
                TrackHold(first, level, sentence, now);
            }
            else
            {
                if (_power.Holding) Log.Write("Released: nothing is keeping the PC awake any more. Windows sleeps as usual.");
                _power.Release();
                CloseHold();
                sentence = saving ? $"Switched off: battery at {reading.Battery}%, below the {settings.BatteryPercent}% guard." :
                        _paused ? "Stopped. Schedules and rules that are active now are set aside until they next start." :
                        Snapshot.Idle.Sentence;
                // A then surfaces only when nothing else holds. If another source is still active,
                // the fire is dropped.
                if (fire != null) due = fire.Value;
            }

            // The wait is 5 s, or 2 s while rules are watched, and shorter when an end comes
            // sooner: an Until 3.5 s away gives 3520 ms, so expiry is seen just after it passes.
            wait = 5000;
            if (rules.Count > 0) wait = 2000;
            foreach (var s in active)
                if (s.Until is { } end) wait = Math.Min(wait, Math.Max(50, (int)(end - now).TotalMilliseconds + 20));

            snapshot = new Snapshot(active.Count > 0, level, sentence, firstUntil, active, _paused, saving, _manual != null, _manual?.Then ?? Then.Nothing, status, reading);
            Publish(snapshot);
        }

        // Raised outside the lock, so handlers can call back into the engine.
        if (due is { } d) ActionDue?.Invoke(d.Item1, d.Item2);
        return wait;
    }

    /// <summary>
    /// Times on another day get the weekday, such as "Tue 09:00".
    /// </summary>
    private static string ClockTime(DateTime t, DateTime now) =>
        t.Date == now.Date ? t.ToString("HH:mm") : t.ToString("ddd HH:mm");

    private static (bool, string) Judge(Rule rule, Reading r)
    {
        switch (rule.Kind)
        {
            case RuleKind.Program:
            {
                var p = rule.Program.Trim();
                // An empty program name matches whatever app is in front.
                var by = p == "" || r.FrontProgram.Equals(p, StringComparison.OrdinalIgnoreCase);
                var who = p == "" ? (r.FrontProgram == "" ? "no app" : r.FrontProgram) : p;
                return rule.Mode switch
                {
                    ProgramMode.Running => (p != "" && r.Running.Contains(p), r.Running.Contains(p) ? $"{p} is running" : $"{p} is not running"),
                    ProgramMode.Active => (by && r.FrontProgram != "", by && r.FrontProgram != "" ? $"{who} is in front" : $"{who} is not in front"),
                    _ => (by && r.FrontFullScreen, by && r.FrontFullScreen ? $"{who} is full-screen" : $"{who} is not full-screen")
                };
            }
            case RuleKind.Network:
            {
                var mbps = rule.Direction switch
                {
                    Direction.Download => r.DownMbps,
                    Direction.Upload => r.UpMbps,
                    _ => Math.Max(r.DownMbps, r.UpMbps)
                };
                return (mbps >= rule.Threshold, $"{mbps:0.0} MB/s");
            }
            case RuleKind.Cpu:
                return (r.Cpu >= rule.Threshold, $"processor {r.Cpu:0}%");
            case RuleKind.Disk:
                return (r.DiskMbps >= rule.Threshold, $"disk {r.DiskMbps:0.0} MB/s");
            case RuleKind.Sound:
                return (r.Sound, r.Sound ? "sound is playing" : "silent");
            case RuleKind.Display:
                return (r.SecondScreen, r.SecondScreen ? $"{r.Displays} screens" : "one screen");
            default:
                // The remaining kind is judged on mains power.
                return (r.Mains, r.Mains ? "on mains power" : "on battery");
        }
    }

    private void TrackHold(Source first, Level level, string sentence, DateTime now)
    {
        // A change of leading kind, id or level closes the row and opens a new one.
        var key = $"{first.Kind}:{first.Id}:{level}";
        var unix = Fmt.Unix(now);
        if (key != _holdKey)
        {
            CloseHold();
            _holdKey = key;
            _holdId = _db.OpenHold(unix, level, first.Kind == "manual" ? "Started by hand" : first.Kind == "schedule" ? "Schedule: " + first.Name : "Rule: " + first.Name, sentence);
            _holdTouched = Environment.TickCount64;
        }
        else if (Environment.TickCount64 - _holdTouched > 60000)
        {
            // Refreshes the open row at most once every 60 s.
            _db.TouchHold(_holdId, unix, false);
            _holdTouched = Environment.TickCount64;
        }
    }

    private void CloseHold()
    {
        // Closes the open row with the current time; an id of 0 means there is nothing to close.
        if (_holdId != 0) _db.TouchHold(_holdId, Clock.Unix, true);
        _holdId = 0;
        _holdKey = "";
    }

    private void Publish(Snapshot snapshot)
    {
        _snapshot = snapshot;
        // The signature leaves out times and counted seconds, so only a real change in state
        // raises Changed.
        var signature = $"{snapshot.Sentence}|{snapshot.Paused}|{snapshot.Manual}|{string.Join('|', snapshot.RuleStatus.Select(s => s.Key + ":" + Stage(s.Value)))}";
        var changed = signature != _published;
        _published = signature;
        if (changed) Changed?.Invoke();
    }

    /// The stage a rule has reached, without the seconds — the status text counts
    /// them down every pass, which would make every tick look like a change.
    private static string Stage(string status) => status.IndexOfAny("0123456789(".ToCharArray()) is var i and >= 0 ? status[..i] : status;

    public void Dispose()
    {
        Stop();
        // Sensors are disposed only after Stop has joined the loop.
        _sensors.Dispose();
    }

    /// <summary>
    /// Mutable because Extend moves Until in place.
    /// </summary>
    private sealed class Manual
    {
        public Level Level;
        public DateTime? Until;
        public Then Then;
        public DateTime Started;
    }

    /// <summary>
    /// Timing for one rule: since when it has been true or false, and whether it is currently
    /// holding.
    /// </summary>
    private sealed class RuleState
    {
        public DateTime? TrueSince;
        public DateTime? FalseSince;
        public bool Active;
    }
}
