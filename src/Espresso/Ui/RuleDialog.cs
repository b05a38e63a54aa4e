/*
 * Edits a Rule in place. The constructor builds every control as a local and wires them together
 * through local functions, and only Save writes back into r, stores it with App.Data.Save and
 * closes with true. Picking a kind loads that kind's default threshold and shows only the fields
 * that apply. Each preset fills several fields at once. The program picker is filled from running
 * windowed processes when the window loads. Remove deletes by id and also closes with true, so
 * callers re-render after either.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>Create or edit one rule.</summary>
public sealed class RuleDialog : Dialog
{
    /// <summary>("label for the list", config value), in the order shown.</summary>
    static readonly (string Name, long Value)[] Kinds =
    {
        ("A program", (long)RuleKind.Program), ("Network activity (a download or upload)", (long)RuleKind.Network),
        ("Processor activity", (long)RuleKind.Cpu), ("Disk activity", (long)RuleKind.Disk),
        ("Sound is playing", (long)RuleKind.Sound), ("A second screen or projector", (long)RuleKind.Display),
        ("On mains power", (long)RuleKind.Mains),
    };

    /// <summary>
    /// Option value i in the running picker stands for _programs[i], and -1 is the "Choose…" entry.
    /// The list must therefore stay in step with the picker's options.
    /// </summary>
    List<string> _programs = new List<string>();

    public RuleDialog(Rule r)
    {
        // The chosen level lives in this local, not in a control. Ux.Levels' callback and Preset
        // write it, and Save reads it.
        var level = r.Level;
        var levels = Ux.Levels(r.Level, l => level = l);

        var kind = new Picker(Kinds) { Width = 280 };
        var programField = new StackPanel();
        // These stay null until the Body initializer assigns them. For that reason ShowFields is
        // first called only after Body is built.
        StackPanel modeField = null, directionField = null, thresholdField = null;
        var running = new Picker();
        var program = new TextBox { Text = r.Program, Width = 280 };
        var sustain = Kit.Number(r.SustainSeconds, "0", "3600", 80);
        var grace = Kit.Number(r.GraceSeconds, "0", "3600", 80);
        var mode = new Picker(new[] { ("While it is running", (long)ProgramMode.Running), ("While it is the screen being watched", (long)ProgramMode.FullScreen) });
        var direction = new Picker(new[] { ("Either way", (long)Direction.Either), ("Download only", (long)Direction.Download), ("Upload only", (long)Direction.Upload) });
        var threshold = Kit.Number(r.Threshold, "0.01", "100000", 80);
        var unit = Kit.T(r.Kind == RuleKind.Cpu ? "percent of the whole processor" : "MB per second", 12.5, Kit.Dim);
        var mainsField = new CheckBox { Content = "Only while it is plugged in", IsChecked = r.MainsOnly, Foreground = Kit.Fg, Margin = new Thickness(0, 6, 0, 0) };
        var name = new TextBox { Text = r.Name, Width = 280 };
        // The same text block also shows Save's error message.
        var note = Kit.T("Off when Espresso is off, so the PC is free to sleep by day and awake by night.", 12.5, Kit.Dim, wrap: true);
        var then = new Picker(Ux.ThenOptions) { Width = 280 };

        // "Watching a full-screen video" is the same rule with the mode set.
        var presetFs = Kit.Link("Watching something full-screen", () =>
        {
            // The arguments are name, kind, threshold, hold seconds, grace seconds, level and
            // mode. The threshold is 0 because a program rule shows no threshold field.
            Preset("Watching something full-screen", RuleKind.Program, 0, 5, 30, Level.Display, ProgramMode.FullScreen);
        });
        var presetDl = Kit.Link("A download is running", () =>
        {
            Preset("A download is running", RuleKind.Network, 0.5, 10, 60, Level.System, ProgramMode.Running, Direction.Download);
        });
        var presetBk = Kit.Link("A backup or copy is running", () =>
        {
            Preset("A backup or copy is running", RuleKind.Disk, 5, 20, 120, Level.System, ProgramMode.Running);
        });
        var presetCpu = Kit.Link("Rendering or compiling", () =>
        {
            Preset("Rendering or compiling", RuleKind.Cpu, 50, 30, 60, Level.System, ProgramMode.Running);
        });
        var presetAv = Kit.Link("Music or a call", () => Preset("Music or a call", RuleKind.Sound, 0, 5, 60, Level.System, ProgramMode.Running));

        void FillPrograms()
        {
            try
            {
                // Only processes with a main window are listed, as "name.exe", with duplicates
                // removed and sorted case-insensitively.
                var all = Process.GetProcesses();
                _programs = all
                    .Where(p =>
                    {
                        // A process that exits or cannot be queried is left out, and the listing
                        // goes on.
                        try { return p.MainWindowHandle != 0; }
                        catch { return false; }
                    })
                    .Select(p => p.ProcessName + ".exe")
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                // Each Process object is disposed once its name has been taken.
                foreach (var p in all) p.Dispose();
            }
            catch (Exception ex) { Log.Write("Listing programs: " + ex.Message); }
            // This runs even when the listing fails, so the picker still gets "Choose…" and the
            // previous names.
            running.SetOptions(_programs.Select((n, i) => (n, (long)i)).Prepend(("Choose…", -1)), -1);
        }
        running.Picked += v =>
        {
            // Skips "Choose…" (-1) and any value past the list.
            if (v >= 0 && v < _programs.Count) program.Text = _programs[(int)v];
        };

        void ShowFields()
        {
            var isProgram = (RuleKind)kind.Value == RuleKind.Program;
            programField.Visibility = modeField.Visibility = isProgram ? Visibility.Visible : Visibility.Collapsed;
            directionField.Visibility = (RuleKind)kind.Value == RuleKind.Network ? Visibility.Visible : Visibility.Collapsed;
            // Only processor, disk and network rules measure an amount. For processor the unit is
            // percent, and for the rest it is MB per second.
            var hasThreshold = (RuleKind)kind.Value is RuleKind.Cpu or RuleKind.Disk or RuleKind.Network;
            thresholdField.Visibility = hasThreshold ? Visibility.Visible : Visibility.Collapsed;
            unit.Text = (RuleKind)kind.Value == RuleKind.Cpu ? "percent of the whole processor" : "MB per second";
            // A mains rule hides the "plugged in" box, and Save never stores MainsOnly for one.
            mainsField.Visibility = (RuleKind)kind.Value == RuleKind.Mains ? Visibility.Collapsed : Visibility.Visible;
        }

        void Pick(long v)
        {
            var k = (RuleKind)v;
            // Switching to processor, disk or network replaces the threshold with that kind's
            // default (50, 5 or 0.5). Other kinds leave the text as it is.
            threshold.Text = k switch { RuleKind.Cpu => "50", RuleKind.Disk => "5", RuleKind.Network => "0.5", _ => threshold.Text };
            // The kind's label fills the name only when the name is blank, so a typed name
            // survives a kind change.
            if (name.Text.Trim().Length == 0) name.Text = Kinds.First(o => o.Value == v).Name;
            ShowFields();
        }

        void Preset(string label, RuleKind k, double limit, int sustainFor, int graceFor, Level l,
                    ProgramMode m = ProgramMode.Running, Direction d = Direction.Either)
        {
            name.Text = label;
            kind.Select((int)k);
            // The threshold is written after the kind is selected, so the preset's value stands
            // even if selecting the kind also runs Pick.
            threshold.Text = limit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            sustain.Text = sustainFor.ToString();
            grace.Text = graceFor.ToString();
            mode.Select((int)m);
            direction.Select((int)d);
            // A program preset clears the name. In full-screen mode Save does not require one.
            if (k == RuleKind.Program) program.Text = "";
            level = l;
            Ux.SetLevel(levels, l);
            ShowFields();
        }

        void Save()
        {
            var k = (RuleKind)kind.Value;
            var m = (ProgramMode)mode.Value;
            var pname = program.Text.Trim();
            // A name is required only for a program rule in running mode. The dialog stays open
            // and shows the message in the note.
            if (k == RuleKind.Program && m == ProgramMode.Running && pname == "")
            {
                note.Text = "Type the program's file name, or pick one from the list.";
                return;
            }
            // A bare name gets ".exe": "notepad" becomes "notepad.exe", and "tool.app" stays as it
            // is.
            if (pname != "" && !pname.Contains('.')) pname += ".exe";

            r.Kind = k;
            // Any folder part is dropped, so "C:\Tools\x.exe" is stored as "x.exe".
            r.Program = System.IO.Path.GetFileName(pname);
            r.Mode = m;
            r.Direction = (Direction)direction.Value;
            // Ux.Num gets the rule's current value and the allowed range, with the top at 100 for
            // a processor rule and 100000 for the other kinds.
            r.Threshold = Ux.Num(threshold, r.Threshold, 0.01, k == RuleKind.Cpu ? 100 : 100000);
            r.SustainSeconds = Ux.Int(sustain, r.SustainSeconds, 0, 3600);
            r.GraceSeconds = Ux.Int(grace, r.GraceSeconds, 0, 3600);
            r.MainsOnly = mainsField.IsChecked == true && k != RuleKind.Mains;
            r.Level = level;
            r.Then = (Then)then.Value;
            // A blank name falls back to the kind's label from Kinds.
            r.Name = name.Text.Trim() is { Length: > 0 } n ? n : Kinds.First(o => o.Value == (long)k).Name;
            App.Data.Save(r);
            DialogResult = true;
        }

        // Hidden while the rule has Id 0, because there is nothing stored to delete yet.
        var remove = new Button { Content = "Remove rule", Height = Kit.Ctl, Padding = new Thickness(12, 0, 12, 0), Visibility = r.Id == 0 ? Visibility.Collapsed : Visibility.Visible, HorizontalAlignment = HorizontalAlignment.Left, Background = Kit.Line, Foreground = Kit.Bad, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
        // Closing with true after a delete makes the caller refresh, as it does after a save.
        remove.Click += (_, _) => { App.Data.DeleteRule(r.Id); DialogResult = true; };

        Title = r.Id == 0 ? "New rule" : "Edit rule";
        Width = 520; MinWidth = 480;
        Body = Kit.Stack(14,
            Kit.Header(r.Id == 0 ? "New rule" : "Edit rule", "A rule is on while its tests hold, and turns itself off a few seconds after they stop."),
            Ux.Banner("A rule needs every test to hold. For example a program while on battery, or a backup, or a download: each choice is a different rule, and Espresso picks the strongest rule that is holding.", Kit.Blue),
            Ux.Card("Start from a ready-made rule", null, Kit.Stack(6, presetFs, presetDl, presetBk, presetCpu, presetAv)),
            Ux.Card("What do you want to be awake for?", null, Kit.Stack(10,
                Kit.Stack(3, Kit.T("When"), kind),
                programField = Kit.Stack(10,
                    Kit.Stack(3, Kit.T("Program"), running),
                    Kit.Stack(3, Kit.T("Its file name, or part of it.", 12.5, Kit.Dim), program)),
                modeField = Kit.Stack(3, Kit.T("How is it in use?"), mode),
                directionField = Kit.Stack(3, Kit.T("Which kind of activity"), direction),
                thresholdField = Kit.Stack(6, Kit.T("How much"), Kit.Row(threshold, unit)),
                Kit.Row(Kit.Stack(3, Kit.T("Hold it for"), Kit.Row(sustain, Kit.T("seconds", 12.5, Kit.Dim))),
                        Kit.Stack(3, Kit.T("Let it stop for"), Kit.Row(grace, Kit.T("seconds", 12.5, Kit.Dim)))),
                Kit.Stack(3, Kit.T("Name"), name),
                mainsField)),
            Ux.Card("What should it do?", null, Kit.Stack(10, levels, note)),
            Ux.Card("What happens after", "Windows still sleeps at the end of the screen timeout, or on its own schedule, unless the keep-awake wake flag is switched off, because a program asking Windows to stay awake does not cover the whole session.", Kit.Stack(6, then)),
            Kit.Stack(6, Kit.Row(
                    remove,
                    Kit.Btn("Save", Save, true), Kit.Btn("Cancel", () => DialogResult = false))));

        // The stored values are selected before Pick is attached, so opening an existing rule does
        // not reset its threshold or name.
        kind.Select((int)r.Kind);
        mode.Select((int)r.Mode);
        direction.Select((int)r.Direction);
        then.Select((int)r.Then);
        ShowFields();
        kind.Picked += Pick;
        // The process list is read only once the window has loaded, not while it is being built.
        Loaded += (_, _) => FillPrograms();
    }
}
