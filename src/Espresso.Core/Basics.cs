namespace Espresso.Core;

/// <summary>Where Espresso keeps its file and its log.</summary>
public static class Paths
{
    /// <summary>
    /// The data directory is fixed once per process, under the user's local application data.
    /// </summary>
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Espresso");
    public static string DbFile => Path.Combine(DataDir, "espresso.db");
    public static string LogFile => Path.Combine(DataDir, "espresso.log");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}

/// <summary>A plain text log of what Espresso did and why.</summary>
public static class Log
{
    static readonly object _gate = new();

    public static void Write(string text)
    {
        // The engine thread and the UI can both write, so appends are serialised to keep lines
        // whole.
        lock (_gate)
        {
            try
            {
                // This is recreated on every write, so logging still works if the directory was
                // deleted while running.
                Paths.EnsureDataDir();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

public static class Clock
{
    public static DateTime Now => DateTime.Now;
    public static long Unix => Fmt.Unix(Now);
}

public static class Fmt
{
    /// <summary>A local time as Unix seconds, the way the history stores it.</summary>
    public static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeSeconds();

    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
}

/// <summary>The words the window, the tray and the log use for things.</summary>
public static class Words
{
    public static string Of(Level level) => level == Level.Display ? "the screen stays on" : "the screen may turn off";

    public static string Short(Level level) => level == Level.Display ? "Screen on too" : "PC awake";

    public static string Of(Then then) => then switch
    {
        Then.Sleep => "sleep",
        Then.Hibernate => "hibernate",
        Then.Shutdown => "shut down",
        Then.Lock => "lock",
        _ => "do nothing",
    };

    /// <summary>"1 h 5 min", "12 min", "40 s".</summary>
    public static string Span(TimeSpan span)
    {
        // Partial seconds round up, and under an hour minutes round up: 61 s is "2 min", 3900 s is
        // "1 h 5 min", 0.2 s is "1 s". Negative spans show as "0 s".
        var s = (int)Math.Ceiling(Math.Max(0, span.TotalSeconds));
        return s < 60 ? $"{s} s" : s < 3600 ? $"{(s + 59) / 60} min" : $"{s / 3600} h {s % 3600 / 60} min";
    }

    /// <summary>Seconds as "25 min" or "3.5 h".</summary>
    public static string Hours(double seconds) => seconds < 3600 ? $"{seconds / 60:0} min" : $"{seconds / 3600:0.#} h";

    /// <summary>
    /// An empty string is returned as it is, since text[0] would throw.
    /// </summary>
    public static string LowerFirst(string text) => text.Length == 0 ? text : char.ToLower(text[0]) + text[1..];
}
