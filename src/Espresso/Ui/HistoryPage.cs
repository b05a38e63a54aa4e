/*
 * Shows the PC's sleep and wake history as summary tiles, a bar chart of hours awake against hours
 * held by Espresso, a table of sleep and wake entries and a table of holds. Shown reads the power
 * events into _events, from Demo when it is set or else from SleepLog.Sync on a worker thread.
 * Render rebuilds every widget from _events plus the last 12 months of holds in App.Data. On the
 * first show Render also runs before the read, so the tables show a loading text until _loaded is
 * set. Picking a span sets _range and renders again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>How long each day the PC was awake, what woke it, and the times Espresso held it awake.</summary>
public sealed class HistoryPage : PageBase
{

    // What the bar chart counts.
    enum Span { Days, Weeks, Months }

    /// <summary>Sample sleep/wake entries for the gallery, since there is no Windows log there.</summary>
    public static List<PowerEvent> Demo;

    public override string Title => "History";

    readonly StackPanel _span;
    Span _range = Span.Days;
    readonly Bars _bars = new Bars();
    readonly Stat _awake = new Stat("Awake", 24), _held = new Stat("Held awake by Espresso", 24), _sleeps = new Stat("Times it slept or shut down", 24);
    readonly Table _power = new Table(("When", 2, false), ("What happened", 3, false), ("Windows says", 5, false));
    readonly Table _holds = new Table(("From", 2, false), ("To", 2, false), ("For", 1, false), ("Why", 6, false));
    List<PowerEvent> _events = new List<PowerEvent>();
    bool _loaded;

    public HistoryPage()
    {
        // Pill values 0, 1 and 2 are cast straight to Span, so the enum order must match them.
        _span = Kit.Pills(new[] { ("14 days", 0), ("8 weeks", 1), ("12 months", 2) }, 0, v => { _range = (Span)v; Render(); });
        var legend = Kit.T("Wide bar: hours awake.  Narrow bar: hours held by Espresso.", 12, Kit.Dim);
        legend.Margin = new Thickness(0, 12, 0, 0);
        Content = Kit.Stack(14,
            Kit.Tiles(_awake, _held, _sleeps),
            Ux.Card("Hours awake, and hours held by Espresso", null,
                Kit.Stack(14, _span, _bars, legend)),
            Ux.Card("Sleep and wake", "From Windows' own event log, in Windows' own words: \"what woke it\" is often not known. Espresso keeps its own copy of these entries, so the history covers 12 months even after Windows overwrites its log; it builds up from the day Espresso was installed. Anything older than 12 months is removed.", _power),
            Ux.Card("When Espresso held this PC awake", "Kept for 12 months, on this PC only.",
                Kit.Stack(10, _holds,
                    Kit.Link("Clear this list", () =>
                    {
                        if (Dialog.Confirm("Clear the history?", "This removes the list of times Espresso held the PC awake. The sleep and wake record is not touched.", "Clear"))
                        { App.Data.ClearHolds(); Render(); }
                    }, 12.5))));
    }

    public override async void Shown()
    {
        // Only the first show renders early, with no events, so the sleep table shows the loading
        // text. Later shows keep the last data on screen while the log is read again.
        if (!_loaded) Render();
        try
        {
            // Sync runs off the UI thread. The await resumes on the calling context, so the Render
            // that follows can touch the controls.
            _events = Demo ?? await Task.Run(() => SleepLog.Sync(App.Data));
            _loaded = true;
        }
        catch (Exception ex) { Log.Write("Sleep history: " + ex); _loaded = true; }
        // This also runs after a failure, with _loaded set, so the loading text becomes the
        // empty-list text and _events keeps whatever it held before.
        Render();
    }

    void Render()
    {
        var now = Clock.Now;
        // Holds are queried by Unix time and turned into local (start, end) pairs, so they can be
        // overlapped with the local bucket bounds.
        var holds = App.Data.Holds(Fmt.Unix(now.AddMonths(-12)));
        var spans = holds.Select(h => (Fmt.Local(h.Started), Fmt.Local(h.Ended))).ToList();
        var downs = SleepLog.DownTimes(_events);
        // With no events, firstEvent is now, so every bucket gets zero awake time from the log,
        // and only holds can raise it.
        var firstEvent = _events.Count > 0 ? _events.Min(e => e.At) : now; // do not count the months before Espresso ran
        // The bar chart. Days: the last 14 days; weeks: the 8 weeks; months: the last 12 months.
        DateTime today = now.Date, thisWeek = today.AddDays(-((int)now.DayOfWeek + 6) % 7), thisMonth = new DateTime(now.Year, now.Month, 1);
        // The week buckets start on Monday: (DayOfWeek + 6) % 7 gives the days since Monday, so
        // Sunday (0) becomes 6 and Wednesday (3) becomes 2.
        var count = _range switch { Span.Days => 14, Span.Weeks => 8, _ => 12 };

        var bars = new List<(string, double, double, string)>();
        double totalAwake = 0, totalHold = 0;
        DateTime first = now;
        // Counts down so that the oldest bucket comes first and the bars read left to right. That
        // oldest start is kept in first.
        for (var i = count - 1; i >= 0; i--)
        {
            DateTime begins = _range switch { Span.Days => now.Date.AddDays(-i), Span.Weeks => thisWeek.AddDays(-7 * i), _ => thisMonth.AddMonths(-i) };
            DateTime ends = _range switch { Span.Days => begins.AddDays(1), Span.Weeks => begins.AddDays(7), _ => begins.AddMonths(1) };
            if (i == count - 1) first = begins;
            // The current bucket is cut off at now, so today is not counted as a full 24 hours.
            if (ends > now) ends = now;
            var fromAlive = begins < firstEvent ? firstEvent : begins;
            // The bucket's length after fromAlive, minus its overlap with the down spans, with a
            // floor of zero. For example, a whole day with 8 hours asleep gives 16 hours awake.
            var awakeS = fromAlive >= ends ? 0
                : Math.Max(0, (ends - fromAlive).TotalSeconds - SleepLog.Overlap(fromAlive, ends, downs));
            var hold = SleepLog.Overlap(begins, ends, spans);
            // If the log shows less awake time than was held, the hold wins, so the narrow bar
            // never outgrows the wide one.
            awakeS = Math.Max(awakeS, hold);
            totalAwake += awakeS; totalHold += hold;
            var label = _range switch { Span.Days => begins.ToString("ddd d"), Span.Weeks => begins.ToString("d MMM"), _ => begins.ToString("MMM") };
            // "no record" appears only when the whole bucket is before the first log entry and
            // nothing was held in it.
            var tip = fromAlive >= ends && hold == 0 ? label + ": no record"
                : $"{label}: awake {Words.Hours(awakeS)}, held by Espresso {Words.Hours(hold)}";
            bars.Add((label, awakeS / 3600.0, hold / 3600.0, tip));
        }
        // The chart's top is 24 hours for a day, 168 for a week and 744 (31 days) for a month.
        _bars.Set(bars, _range == Span.Days ? 24 : _range == Span.Weeks ? 24 * 7 : 24 * 31);
        var period = _range switch { Span.Days => "the last 14 days", Span.Weeks => "the last 8 weeks", _ => "the last 12 months" };
        _awake.Set(Words.Hours(totalAwake), period);
        // For example, 10 hours held out of 40 awake shows "25%".
        _held.Set(Words.Hours(totalHold), totalAwake > 0 ? $"{100.0 * totalHold / totalAwake:0}% of the time awake" : period);
        // Counts the down events from the start of the oldest bar, not from the first log entry.
        _sleeps.Set(_events.Count(e => e.Down && e.At >= first).ToString(), period);

        // The table shows at most 60 entries, in _events' own order. The list is kept so the
        // colour callback can look up row r's Down flag.
        var recent = _events.Take(60).ToList();
        _power.SetRows(recent.Select(e => new[] { e.At.ToString("ddd d MMM, HH:mm:ss"), e.What, e.Detail }).ToList(),
            (r, c) => c == 1 ? (recent[r].Down ? Kit.Blue : Kit.Good) : c == 0 ? Kit.Fg : Kit.Dim, _loaded ? "No sleep or wake entries yet." : "Reading Windows' event log…");

        // At most 80 holds are shown. The end column shows only the time of day, so a hold that
        // crosses midnight shows no end date.
        _holds.SetRows(holds.Take(80).Select(h => new[] { Fmt.Local(h.Started).ToString("ddd d MMM, HH:mm"), Fmt.Local(h.Ended).ToString("HH:mm"), Words.Hours(h.Ended - h.Started), h.Source + "  ·  " + Words.Of(h.Level) }).ToList(),
            (_, c) => c == 3 ? Kit.Fg : Kit.Dim, "Espresso has not held this PC awake yet.");
    }
}
