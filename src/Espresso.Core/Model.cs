namespace Espresso.Core;

/// <summary>How awake: the PC only, or the screen as well.</summary>
public enum Level { System = 1, Display = 2 }

/// <summary>What happens when a timed session or a rule ends.</summary>
public enum Then { Nothing, Sleep, Hibernate, Shutdown, Lock }

/// <summary>
/// Judge treats Mains, and any unknown kind, as the mains-power test.
/// </summary>
public enum RuleKind { Program, Network, Cpu, Disk, Sound, Display, Mains }

public enum ProgramMode { Running, Active, FullScreen }

/// <summary>
/// Either compares the larger of download and upload.
/// </summary>
public enum Direction { Either, Download, Upload }

/// <summary>Keeps the PC awake while its test holds.</summary>
public sealed class Rule
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    public RuleKind Kind { get; set; }
    public string Program { get; set; } = "";
    public ProgramMode Mode { get; set; }
    public Direction Direction { get; set; }
    /// <summary>MB per second, or percent for the processor.</summary>
    public double Threshold { get; set; }
    /// <summary>
    /// How long the test must hold without a break before the rule turns on.
    /// </summary>
    public int SustainSeconds { get; set; }
    /// <summary>
    /// How long the rule keeps holding after its test turns false. This is skipped when a
    /// mains-only rule loses power.
    /// </summary>
    public int GraceSeconds { get; set; }
    /// <summary>
    /// On battery, the rule counts as false and waits for mains.
    /// </summary>
    public bool MainsOnly { get; set; }
    public Level Level { get; set; } = Level.System;
    public Then Then { get; set; }
}

/// <summary>Keeps the PC awake every day from Start to End, in minutes past midnight.</summary>
public sealed class Schedule
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Minutes past midnight, 0 to 1439.
    /// </summary>
    public int Start { get; set; } = 9 * 60;
    public int End { get; set; } = 17 * 60;
    public Level Level { get; set; } = Level.System;

    /// <summary>When the window that is open at <paramref name="now"/> closes, or null when none is. It may cross midnight; Start == End is a whole day.</summary>
    public DateTime? OpenUntil(DateTime now)
    {
        // Adding 1440 keeps the window length positive across midnight: Start 1320, End 360 gives
        // 480.
        var length = (End - Start + 1440) % 1440;
        var opened = now.Date.AddMinutes(Start);
        // A window that opened before midnight is found by looking back a day.
        if (opened > now) opened = opened.AddDays(-1);
        // At 03:00 with 22:00–06:00, it opened yesterday at 22:00 and closes at 06:00. At 07:00 it
        // is past and gives null.
        var end = opened.AddMinutes(length == 0 ? 1440 : length);
        // A window whose end is exactly now counts as closed.
        return end > now ? end : null;
    }
}

/// <summary>A level and the rules that count, under one name.</summary>
public sealed class Profile
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public Level Level { get; set; } = Level.System;
    public List<long> Rules { get; set; } = [];
}

/// <summary>A global shortcut: MOD_ flags and a virtual-key code. Key 0 is switched off.</summary>
public sealed class Hotkey
{
    public uint Modifiers { get; set; }
    public uint Key { get; set; }
}

public sealed class Settings
{
    /// <summary>The level a click on the tray icon starts with.</summary>
    public Level Level { get; set; } = Level.System;
    public long ProfileId { get; set; }
    /// <summary>"system", "light" or "dark".</summary>
    public string Theme { get; set; } = "system";
    /// <summary>Ctrl+Alt+E.</summary>
    public Hotkey ToggleKey { get; set; } = new() { Modifiers = 3, Key = 0x45 };
    /// <summary>Schedules and rules count.</summary>
    public bool Automatic { get; set; } = true;
    public bool BatteryGuard { get; set; } = true;
    /// <summary>
    /// The guard acts strictly below this: at exactly 20% the PC is still held awake.
    /// </summary>
    public int BatteryPercent { get; set; } = 20;
    /// <summary>A "then" is skipped when the keyboard or mouse was used in the last this many minutes.</summary>
    public int InputMinutes { get; set; } = 5;
    public bool ActEvenIfInUse { get; set; }
}

/// <summary>A time Espresso held the PC awake, in Unix seconds.</summary>
public sealed record Held(long Id, long Started, long Ended, Level Level, string Source, string Reason);

/// <summary>A sleep, wake, shutdown or start from the Windows event log. Down: the PC went to sleep or off.</summary>
public sealed record PowerEvent(DateTime At, string What, string Detail, bool Down);
