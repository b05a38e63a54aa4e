/*
 * Shows whether the PC is being kept awake and lets the user start or stop a manual session, pick
 * its level and length, and choose what happens when a timed session ends. The constructor builds
 * the layout and wires buttons and tiles to App.Engine and the App helpers. Render reads
 * App.Engine.Now and rewrites the cup, the sentences, the source chips, the tile highlights and
 * the profile picker, so the page follows the engine whatever changed it. Every start from this
 * page goes through Start, which stores the picked tile and deadline in _chosen so Render can
 * match them against the engine's manual source. The footer links open dialogs: a fixed list of
 * limits, and a table read through Requests.Ask.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>
/// Start here: one coffee cup, one sentence about why the PC is being kept awake, the matching buttons and
/// a short list of the reasons.
/// </summary>
public sealed class NowPage : PageBase
{
    private readonly CupDial _cup = new(150);
    private readonly TextBlock _state = Kit.T("", 26, bold: true, wrap: true);
    private readonly TextBlock _why = Kit.T("", 13.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Error line for the custom length entry; Say fills it and hides it again when the text is
    /// empty.
    /// </summary>
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Bad, wrap: true);
    private readonly WrapPanel _chips = new() { Margin = new(0, 10, 0, 0) };
    private readonly Button _main = new() { MinWidth = 170, FontSize = 15 };
    private readonly Button _resume;
    private readonly Picker _profile = new(190);
    private readonly Tiles _levels;
    private readonly Tiles _lengths;
    private readonly Tiles _then;
    private readonly StackPanel _mode;
    /// <summary>
    /// Holds minutes in "For" mode and a clock time in "Until" mode, as chosen by _until.
    /// </summary>
    private readonly TextBox _amount = Kit.Input(80, "90");
    private readonly TextBlock _unit = Kit.T("minutes", 13, Kit.Dim);
    /// <summary>
    /// Ticks every second so the time left and the cup fill keep moving even when no state change
    /// is raised; Render is skipped while the page is hidden.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _until;
    /// <summary>
    /// Tile value and deadline of the last session started here; custom entries store -1, which
    /// matches no tile.
    /// </summary>
    private (long Chip, DateTime? Until)? _chosen;
    /// <summary>
    /// Tile value for an open-ended session; Start is given a null deadline for it.
    /// </summary>
    private const long Forever = 0;

    public override string Title => "Now";

    public NowPage()
    {
        // One button toggles: StopAll while anything is holding, otherwise an open-ended manual
        // start.
        _main.Click += (_, _) =>
        {
            if (App.Engine.Now.Holding)
            {
                App.Engine.StopAll();
            }
            else
            {
                Start(Forever, null);
            }
        };

        _resume = Kit.Btn("Resume schedules and rules", () => App.Engine.Resume(), true);
        _resume.Margin = new(0, 10, 0, 0);

        // Only an id that matches a stored profile is applied; any other id, such as the "None"
        // entry's 0 when no profile has that id, does nothing here.
        _profile.Picked += id =>
        {
            if (App.Data.Profiles().FirstOrDefault(p => p.Id == id) is { } profile)
            {
                App.ApplyProfile(profile);
            }
        };

        var actions = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(20, 0, 0, 0) };
        actions.Children.Add(_main);
        actions.Children.Add(_resume);
        var profileLabel = Kit.T("Profile", 11.5, Kit.Faint);
        profileLabel.Margin = new(0, 18, 0, 5);
        actions.Children.Add(profileLabel);
        actions.Children.Add(_profile);

        var read = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(26, 0, 0, 0) };
        read.Children.Add(_state);
        _why.Margin = new(0, 6, 0, 0);
        read.Children.Add(_why);
        read.Children.Add(_chips);

        // Cup docks left and actions right, and read, added last, fills the centre between them.
        var top = new DockPanel();
        DockPanel.SetDock(_cup, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        top.Children.Add(_cup);
        top.Children.Add(actions);
        top.Children.Add(read);

        _levels = new Tiles(
            [
                ("\uE977", "PC awake", "Keep the PC awake; the screen may turn off. For downloads, backups and overnight jobs.", (long)Level.System),
                ("\uE7F4", "Screen on too", "Keep the screen on as well. For reading, presenting and watching something.", (long)Level.Display),
            ],
            150, 30, (long)App.Cfg.Level);
        // Selects the tile at once rather than waiting for the next Render to copy the level back
        // from config.
        _levels.Clicked += v =>
        {
            App.SetLevel((Level)v);
            _levels.Select(v);
        };
        // Tile values are minutes; none starts selected, because Render picks one from _chosen.
        _lengths = new Tiles(
            [
                ("∞", "Until stopped", "Keep it awake until you stop it.", Forever),
                ("30", "minutes", "For 30 minutes.", 30L),
                ("1", "hour", "For 1 hour.", 60L),
                ("2", "hours", "For 2 hours.", 120L),
                ("4", "hours", "For 4 hours.", 240L),
                ("8", "hours", "For 8 hours.", 480L),
            ],
            96, 26, null);
        // Clicking "2 hours" at 14:00 calls Start(120, 16:00); the ∞ tile calls Start(0, null).
        _lengths.Clicked += v => Start(v, v == Forever ? null : Clock.Now.AddMinutes(v));

        // Switching mode replaces the typed text with an example in the new format.
        _mode = Kit.Pills([("For", 0), ("Until", 1)], 0, v =>
        {
            _until = v == 1;
            _amount.Text = _until ? "17:30" : "90";
            _unit.Text = _until ? "on the clock" : "minutes";
        });

        var go = Kit.Btn("Start", StartCustom, true);
        _amount.KeyDown += (_, e) => { if (e.Key == Key.Enter) StartCustom(); };
        var custom = Kit.Row(_mode, _amount, _unit, go);

        _then = new Tiles(
            [
                ("\uE711", "Nothing", "When a timed session ends, just let the PC sleep as usual.", (long)Then.Nothing),
                ("\uE708", "Sleep", "Put the PC to sleep when a timed session ends.", (long)Then.Sleep),
                ("\uE7B8", "Hibernate", "Hibernate the PC when a timed session ends.", (long)Then.Hibernate),
                ("\uE7E8", "Shut down", "Shut the PC down when a timed session ends.", (long)Then.Shutdown),
                ("\uE72E", "Lock", "Lock the PC when a timed session ends.", (long)Then.Lock),
            ],
            86, 20, (long)Then.Nothing);
        // Only marks the choice; Start reads it when the next session begins.
        _then.Clicked += v => _then.Select(v);
        var afterRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 10) };
        afterRow.Children.Add(Kit.T("When a timed session ends", 13, Kit.Dim));
        afterRow.Children.Add(Ux.Info("Before an action", "A sleep, hibernate, shut down or lock always comes after a 60-second warning on screen, with a Cancel button and a sound. It is skipped if the keyboard or mouse was used in the last few minutes (see Settings), and if something else is still keeping the PC awake."));
        var tryWarning = Kit.Link("Try the warning", () => Countdown.Start(Then.Sleep, "This is a try-out of the warning", true), 12.5);
        tryWarning.Margin = new(14, 0, 0, 0);
        tryWarning.VerticalAlignment = VerticalAlignment.Center;
        afterRow.Children.Add(tryWarning);

        var lengthLabel = Kit.T("For how long", 13, Kit.Dim);
        lengthLabel.Margin = new(0, 6, 0, 10);
        var box = Kit.Stack(0, _levels, lengthLabel, _lengths, custom, afterRow, _then, _note);
        custom.Margin = new(0, 4, 0, 14);

        var limits = Kit.Link("What Espresso cannot stop", ShowLimits, 12.5);
        // Opens a dialog built from Windows' list of sleep blockers.
        var others = Kit.Link("Check what else is keeping this PC awake…", async () => await CheckOthers(), 12.5);
        others.ToolTip = "Windows keeps a list of every program and driver that is preventing sleep, and shows it only to an administrator, so Windows asks for permission. Espresso only reads the list.";
        others.Margin = new(24, 0, 0, 0);
        var footer = Kit.Row(Ux.Icon("\uE946", 14, Kit.Accent), limits, others);

        Content = Kit.Stack(14,
            Kit.Card(top, 24),
            Ux.Card("Keep this PC awake", null, box),
            footer);
        // Stays hidden until Say has something to show.
        _note.Visibility = Visibility.Collapsed;

        // State changes trigger Render; the final call fills the page before any change arrives.
        App.StateChanged += Render;
        _timer.Tick += (_, _) => { if (IsVisible) Render(); };
        _timer.Start();
        Render();
    }

    /// <summary>
    /// Clears any old error first. An open-ended session always gets Then.Nothing, whatever tile is
    /// selected; a timed one uses the selected tile, or the Then value zero if none is selected.
    /// </summary>
    private void Start(long chip, DateTime? until)
    {
        Say("");
        _chosen = (chip, until);
        App.Engine.StartManual(App.Cfg.Level, until, until == null ? Then.Nothing : (Then)_then.Selected.GetValueOrDefault());
        Render();
    }

    private void StartCustom()
    {
        // Custom starts pass -1 as the tile so no length tile lights up for them.
        if (_until)
        {
            var at = Ux.Time(_amount.Text);
            // A negative result from Ux.Time means the text was not a usable time; App.NextTime
            // turns a valid one into the deadline passed to Start.
            if (at < 0)
            {
                Say("Type a time such as 17:30.");
                return;
            }

            Start(-1, App.NextTime(at));
        }
        else
        {
            var minutes = Ux.Int(_amount, 0, 1, 10080);
            // Zero from Ux.Int is taken as no usable number of minutes.
            if (minutes == 0)
            {
                Say("Type a number of minutes.");
                return;
            }

            Start(-1, Clock.Now.AddMinutes(minutes));
        }
    }

    private void Say(string text)
    {
        _note.Text = text;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Re-reads the profile list each time the page is shown, with "None" (id 0) put first, and
    /// re-selects the configured level and profile.
    /// </summary>
    public override void Shown()
    {
        _levels.Select((long)App.Cfg.Level);
        _profile.SetOptions(App.Data.Profiles().Select(p => (p.Name, p.Id)).Prepend(("None", 0L)), App.Cfg.ProfileId);
        Render();
    }

    /// <summary>One sentence for whatever the machine is doing now.</summary>
    private void Render()
    {
        // The first source drives the countdown; the manual source is looked up separately for the
        // length tile match.
        var state = App.Engine.Now;
        var manual = state.Sources.FirstOrDefault(s => s.Kind == "manual");
        var focus = state.Sources.FirstOrDefault();

        double? left = null;
        // Fraction left is only computed for a source with both times and an end after its start.
        // For example, started 14:00, ending 16:00, now 15:30 gives 30/120 = 0.25, clamped to
        // 0..1.
        if (focus?.Until is { } end && focus.Started is { } start && end > start)
        {
            left = Math.Clamp((end - Clock.Now).TotalSeconds / (end - start).TotalSeconds, 0, 1);
        }

        _cup.Set(state.Holding, left);
        // Priority when not holding: Guard is reported before Paused, and Paused before the plain
        // sleeping text.
        _state.Text = state.Holding
            ? "Awake  ·  " + (focus?.Until is { } stop ? Words.Span(stop - Clock.Now) + " left" : "until you stop it")
            : state.Guard ? "Switched off  ·  battery low" : state.Paused ? "Stopped" : "Sleeping as usual";
        // Text follows the first source's kind; any kind other than manual or schedule lists only
        // the sources of kind "rule", joined by "; ", with their details.
        _why.Text = state.Holding
            ? focus?.Kind switch
            {
                "manual" => "Started by hand  ·  " + Words.Of(state.Level) + (state.Then == Then.Nothing ? "" : "  ·  then " + Words.Of(state.Then)),
                "schedule" => $"Schedule: {focus.Name}, until {focus.Until:HH:mm}  ·  {Words.Of(state.Level)}",
                _ => "Because: " + string.Join("; ", state.Sources.Where(s => s.Kind == "rule")
                    .Select(s => Words.LowerFirst(s.Name) + (s.Detail == "" ? "" : ", " + s.Detail))) + "  ·  " + Words.Of(state.Level),
            }
            : state.Guard || state.Paused ? state.Sentence : "Espresso is not keeping this PC awake. Pick a length below, or click the cup in the notification area.";
        _state.Foreground = state.Holding ? Kit.Accent : Kit.Fg;
        _main.Content = state.Holding ? "Stop" : "Keep awake";
        _resume.Visibility = state.Paused ? Visibility.Visible : Visibility.Collapsed;

        // Chips are rebuilt from scratch on every Render, one per source, with an icon and label
        // chosen by kind.
        _chips.Children.Clear();
        foreach (var source in state.Sources)
        {
            _chips.Children.Add(Pill(source.Kind switch { "manual" => "\uE7E8", "schedule" => "\uE787", _ => "\uE945" }, source.Kind switch
            {
                "manual" => source.Until is { } at ? $"Until {at:HH:mm}" : "Until stopped",
                "schedule" => source.Name,
                _ => source.Name,
            }));
        }
        // Profile chip only while holding and while the configured profile still exists.
        if (state.Holding && App.Cfg.ProfileId != 0 && App.Data.Profiles().FirstOrDefault(p => p.Id == App.Cfg.ProfileId) is { } profile)
        {
            _chips.Children.Add(Pill("\uE8F1", "Profile: " + profile.Name));
        }

        _chips.Visibility = _chips.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _levels.Select((long)App.Cfg.Level);
        // A length tile lights only while the manual source still has the deadline stored in
        // _chosen; open-ended starts match on two null deadlines, so the ∞ tile lights up.
        _lengths.Select(_chosen is { } c && manual is not null && manual.Until == c.Until ? c.Chip : null);
        // The picker is only touched when its value differs from config.
        if (_profile.Value != App.Cfg.ProfileId)
        {
            _profile.Select(App.Cfg.ProfileId);
        }
    }

    /// <summary>
    /// Rounded chip holding an icon glyph and a short label.
    /// </summary>
    private static Border Pill(string glyph, string text)
    {
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        var mark = Ux.Icon(glyph, 12, Kit.Accent);
        mark.Margin = new(0, 0, 6, 0);
        body.Children.Add(mark);
        body.Children.Add(Kit.T(text, 12, Kit.Fg));
        return new Border
        {
            Background = Kit.Panel2,
            CornerRadius = new(11),
            Padding = new(10, 4, 11, 4),
            Margin = new(0, 0, 8, 6),
            Child = body,
        };
    }

    private static void ShowLimits()
    {
        // Single column with an empty header, filled with fixed rows.
        var stops = new Table([("", 1, false)]);
        stops.SetRows(
            [
                ["You pressing Sleep or the power button, or choosing Sleep or Shut down from the Start menu"],
                ["Closing a laptop's lid, when Windows is set to sleep on lid close"],
                ["A critically low battery: Windows hibernates or shuts down to protect your work"],
                ["A lock or sleep policy enforced by your organisation, and another program that asks Windows to sleep"],
            ], (_, _) => Kit.Fg, "Nothing to show yet.", wrap: true);

        Dialog.Note("What Espresso cannot stop", "Espresso asks Windows to stay awake the proper way, with a power request. It never fakes mouse movement or key presses and never changes your power plan, so nothing it does outlasts it: stop it, close it or end its process and Windows goes straight back to normal. It cannot stop:", stops);
    }

    private async Task CheckOthers()
    {
        // Ask returns either a list or an error message; when the list is null, only the error is
        // shown.
        var (blockers, error) = await Requests.Ask();
        if (blockers is null)
        {
            Dialog.Note("What else is keeping this PC awake", error);
            return;
        }

        var table = new Table([("What it does", 2, false), ("Who", 3, false), ("Reason given", 4, false)]);
        // Entries marked Ours get an arrow suffix and accent colour on every cell; other rows use
        // Fg in the first column and Dim in the rest.
        table.SetRows(blockers.Select(b => new[] { b.Kind, b.Ours ? b.Who + "  ← Espresso" : b.Who, b.Reason }).ToList(),
            (r, c) => blockers[r].Ours ? Kit.Accent : c == 0 ? Kit.Fg : Kit.Dim, "Nothing is preventing sleep right now.", wrap: true);

        // Stamps the local time the list was read.
        Dialog.Note("What else is keeping this PC awake", $"Windows' own list, read at {DateTime.Now:HH:mm:ss}.", table);
    }
}
