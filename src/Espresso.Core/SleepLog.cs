using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace Espresso.Core;

/// <summary>Sleep, wake, shutdown and start, from the Windows System event log, kept in Espresso's own file.</summary>
public static class SleepLog
{
    /// <summary>Copies the entries Windows has logged since the last one kept, and returns the last 12 months of them, newest first.</summary>
    public static List<PowerEvent> Sync(Db db)
    {
        var since = Clock.Now.AddMonths(-12);
        var kept = db.PowerEvents(Fmt.Unix(since));
        if (kept.Count > 0) since = kept[0].At;

        var query = new EventLogQuery("System", PathType.LogName,
            "*[System[((Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=42)" +
            " or (Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and EventID=1)" +
            " or (Provider[@Name='Microsoft-Windows-Kernel-General'] and (EventID=12 or EventID=13)))" +
            $" and TimeCreated[@SystemTime>='{since.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.000Z", CultureInfo.InvariantCulture)}']]]");
        var found = new List<PowerEvent>();
        using var reader = new EventLogReader(query);
        for (var e = reader.ReadEvent(); e != null; e = reader.ReadEvent())
        {
            using (e)
            {
                if (e.TimeCreated is not { } at) continue;
                var (what, down) = e.Id switch
                {
                    42 => ("Went to sleep", true),
                    1 => ("Woke up", false),
                    13 => ("Shut down", true),
                    _ => ("Started", false),
                };
                var detail = (e.FormatDescription() ?? "").ReplaceLineEndings(" ").Trim();
                found.Add(new PowerEvent(at, what, detail, down));
            }
        }
        db.SavePowerEvents(found);
        return db.PowerEvents(Fmt.Unix(Clock.Now.AddMonths(-12)));
    }

    /// <summary>The spans the PC was asleep or off: from each sleep or shutdown to the wake or start after it.</summary>
    public static List<(DateTime From, DateTime To)> DownTimes(IEnumerable<PowerEvent> events)
    {
        var spans = new List<(DateTime, DateTime)>();
        DateTime? down = null;
        foreach (var e in events.OrderBy(e => e.At))
        {
            if (e.Down) down ??= e.At;
            else if (down is { } from)
            {
                spans.Add((from, e.At));
                down = null;
            }
        }
        return spans;
    }

    /// <summary>Seconds of the spans that fall between <paramref name="from"/> and <paramref name="to"/>.</summary>
    public static double Overlap(DateTime from, DateTime to, IEnumerable<(DateTime From, DateTime To)> spans) =>
        spans.Sum(s => Math.Max(0, ((s.To < to ? s.To : to) - (s.From > from ? s.From : from)).TotalSeconds));
}
