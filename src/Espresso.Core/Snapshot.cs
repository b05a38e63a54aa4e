using Espresso.Rules;

namespace Espresso.Core;

/// A source asking to keep the PC awake.
/// Until is null when indefinite.
/// Detail is the one sentence that says why.
public sealed record Source(string Kind, long Id, string Name, Level Level, DateTime? Until, string Detail, DateTime? Started = null);

/// Everything the shell needs, in one value.
public sealed record Snapshot(
    bool Holding,                       // a rule determines hold, or a manual hold stands
    Level Level,
    string Sentence,
    DateTime? Until,                    // null = indefinite
    IReadOnlyList<Source> Sources,
    bool Paused,
    bool Guard,
    bool Manual,                        // true while a manual hold stands
    Then Then,
    // Per-rule hold state for the tray menu, keyed by rule Id.
    IReadOnlyDictionary<long, string>? RuleStatus,
    Reading? Reading)
{
    /// Used before the first evaluation. Never shown directly.
    public static readonly Snapshot Idle = new(
        Holding: false, Level: Level.System,
        Sentence: "Not keeping this PC awake. Windows sleeps as usual.",
        Until: null, Sources: Array.Empty<Source>(), Paused: false, Guard: false, Manual: false, Then: Then.Nothing,
        RuleStatus: new Dictionary<long, string>(),
        Reading: null);
}
