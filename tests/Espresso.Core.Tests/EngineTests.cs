using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace Espresso.Core.Tests;

/// <summary>The engine and its file as the program joins them, on a temporary database and the Windows stand-in.</summary>
public sealed class EngineTests : IDisposable
{
    [DllImport("kernel32.dll")]
    static extern void StubSetPower(int mains, int battery);

    readonly string _file = Path.Combine(Path.GetTempPath(), $"espresso-{Guid.NewGuid():N}.db");
    readonly Db _db;
    readonly Engine _engine;

    public EngineTests()
    {
        StubSetPower(1, -1);
        _db = new Db(_file);
        _engine = new Engine(_db);
        _engine.Start();
    }

    public void Dispose()
    {
        _engine.Dispose();
        _db.Dispose();
        StubSetPower(1, -1);
        SqliteConnection.ClearAllPools();
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_file) + "*")) File.Delete(f);
    }

    /// <summary>Lets the engine think until <paramref name="done"/>, for at most ten seconds.</summary>
    void Until(Func<bool> done)
    {
        var stop = DateTime.Now.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.Now < stop, "timed out");
            Thread.Sleep(100);
            _engine.TickNow();
        }
    }

    [Fact]
    public void ASessionByHandHoldsUntilStoppedAndIsKeptInTheHistory()
    {
        _engine.StartManual(Level.Display, null);
        Assert.True(_engine.Holding);
        Assert.Equal("Awake until you stop it — the screen stays on", _engine.Now.Sentence);

        _engine.StopAll();
        Assert.False(_engine.Holding);
        Assert.Equal(Snapshot.Idle.Sentence, _engine.Now.Sentence);
        var held = Assert.Single(_db.Holds(0));
        Assert.Equal(("Started by hand", Level.Display), (held.Source, held.Level));
    }

    [Fact]
    public async Task ATimedSessionEndsAndItsThenIsDue()
    {
        var due = new TaskCompletionSource<Then>();
        _engine.ActionDue += (then, _) => due.TrySetResult(then);
        _engine.StartManual(Level.System, Clock.Now.AddSeconds(1), Then.Hibernate);
        Assert.True(_engine.Holding);

        Assert.Equal(Then.Hibernate, await due.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.False(_engine.Holding);
    }

    [Fact]
    public void ARuleOnARunningProgramTurnsOnAfterItsSustainAndOffAfterItsGrace()
    {
        // A program of a name no other process has: a copy of sleep.
        var name = "nap" + Guid.NewGuid().ToString("N")[..8];
        var path = Path.Combine(Path.GetTempPath(), name);
        File.Copy("/bin/sleep", path);
        using var program = Process.Start(path, "60");
        try
        {
            _db.Save(new Rule { Name = "Nap runs", Enabled = true, Kind = RuleKind.Program, Program = name + ".exe", SustainSeconds = 3, GraceSeconds = 2 });
            Until(() => _engine.Now.RuleStatus!.Values.Any(s => s.StartsWith("True for")));
            _engine.TickNow();
            var changes = 0;
            _engine.Changed += () => changes++;
            Until(() => _engine.Now.RuleStatus!.Values.Any(s => s.StartsWith("True for 1 s")));
            Assert.Equal(0, changes); // the seconds counting up are no change
            Assert.False(_engine.Holding);
            Until(() => _engine.Holding);
            Assert.Equal($"Awake because: nap runs, {name}.exe is running — the screen may turn off", _engine.Now.Sentence);

            program.Kill();
            program.WaitForExit();
            Until(() => _engine.Now.RuleStatus!.Values.Any(s => s.Contains("grace period")));
            Assert.True(_engine.Holding);
            Until(() => !_engine.Holding);
        }
        finally
        {
            if (!program.HasExited) program.Kill();
            File.Delete(path);
        }
    }

    [Fact]
    public void AnOpenScheduleHoldsAClosedOneDoesNotAndStopAllSetsItAsideUntilResume()
    {
        var minute = (int)Clock.Now.TimeOfDay.TotalMinutes;
        _db.Save(new Schedule { Name = "Later", Start = (minute + 10) % 1440, End = (minute + 20) % 1440 });
        _engine.TickNow();
        Assert.False(_engine.Holding);

        _db.Save(new Schedule { Name = "Now", Start = (minute + 1430) % 1440, End = (minute + 10) % 1440 });
        _engine.TickNow();
        Assert.True(_engine.Holding);
        Assert.StartsWith("Awake on schedule: Now, until ", _engine.Now.Sentence);

        _engine.StopAll();
        Assert.False(_engine.Holding);
        Assert.True(_engine.Now.Paused);
        _engine.Resume();
        Assert.True(_engine.Holding);
    }

    [Fact]
    public void TheBatteryGuardLetsGoBelowItsLevelOnBatteryOnly()
    {
        StubSetPower(1, 15);
        _engine.StartManual(Level.System, null);
        Assert.True(_engine.Holding);

        StubSetPower(0, 15);
        _engine.TickNow();
        Assert.False(_engine.Holding);
        Assert.True(_engine.Now.Guard);
        Assert.StartsWith("Switched off: battery at 15%", _engine.Now.Sentence);
    }

    [Fact]
    public void ApplyingAProfileSwitchesExactlyItsRules()
    {
        var profiles = _db.Profiles();
        _db.Apply(profiles.Single(p => p.Name == "Working"));
        var presentation = profiles.Single(p => p.Name == "Presentation");
        _db.Apply(presentation);

        Assert.Equal(presentation.Rules.Order(), _db.Rules().Where(r => r.Enabled).Select(r => r.Id).Order());
        Assert.Equal((presentation.Id, Level.Display), (_db.Settings.ProfileId, _db.Settings.Level));
    }

    [Fact]
    public void PowerEventsAreKeptOnceAndPrunedAfterTwelveMonths()
    {
        var now = new DateTime(Clock.Now.Year, Clock.Now.Month, Clock.Now.Day, 8, 0, 0);
        var wake = new PowerEvent(now, "Woke up", "Wake Source: Power Button", false);
        var old = new PowerEvent(now.AddMonths(-13), "Went to sleep", "", true);
        _db.SavePowerEvents([wake, old]);
        _db.SavePowerEvents([wake]);
        _db.TouchHold(_db.OpenHold(Fmt.Unix(old.At), Level.System, "Started by hand", ""), Fmt.Unix(old.At), true);

        _db.Prune(Fmt.Unix(now.AddMonths(-12)));
        Assert.Equal([wake], _db.PowerEvents(0));
        Assert.Empty(_db.Holds(0));
    }
}
