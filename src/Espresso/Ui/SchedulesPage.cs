/*
 * Lists the daily schedules and edits them in ScheduleDialog. Render rebuilds the whole list from
 * the stored schedules, showing each one's times and level and, for an enabled schedule that is
 * open now, the time it closes. It runs when the page is shown, on engine state changes and every
 * ten seconds while the page is visible, after a switch is toggled, and after a dialog saves. The
 * dialog keeps typed values locally and writes them to the schedule only when both times can be
 * read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>The schedules: each keeps the PC awake every day between two times.</summary>
public sealed class SchedulesPage : PageBase
{
	public override string Title => "Schedules";

	readonly StackPanel _list = new();
	/// <summary>
	/// The "Open now" line is only recomputed by Render, so this interval sets how late it can
	/// appear or disappear when nothing else triggers a rebuild.
	/// </summary>
	readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };

	public SchedulesPage()
	{
		Content = Kit.Stack(14,
			Kit.Card(Kit.Row(Kit.T("Keep the PC awake at the same times every day.", 13.5, Kit.Dim), Ux.Info("Schedules", "A schedule that is switched on keeps the PC awake every day from its first time to its second. It may run past midnight, such as 22:00 to 06:00; the same time twice means the whole day.")), 16),
			Kit.Card(_list, 16),
			Kit.Btn("New schedule", () => Edit(new Schedule { Name = "Working hours" })));
		App.StateChanged += () => { if (IsVisible) Render(); };
		// A schedule may open while something else holds, which the engine does not report as a change.
		_timer.Tick += (_, _) => { if (IsVisible) Render(); };
		_timer.Start();
	}

	public override void Shown() => Render();

	void Render()
	{
		_list.Children.Clear();
		foreach (var schedule in App.Data.Schedules())
		{
			var s = schedule;
			// Equal times show as "All day", for example 09:00 to 09:00. Otherwise the text is a
			// range such as "22:00 – 06:00".
			var times = s.Start == s.End ? "All day" : $"{Ux.Time(s.Start)} – {Ux.Time(s.End)}";
			// The live line appears only for an enabled schedule for which OpenUntil gives a value
			// at the current time. That value is shown as hours and minutes.
			var live = s.Enabled && s.OpenUntil(Clock.Now) is { } end ? Kit.T($"Open now, until {end:HH:mm}", 12.5, Kit.Accent) : null;
			// Toggling saves and then re-renders, so the live line follows the switch at once.
			_list.Children.Add(Ux.ItemRow(s.Enabled, on => { s.Enabled = on; App.Data.Save(s); Render(); }, s.Name,
				$"{times} every day · {Words.Short(s.Level)}", live, () => Edit(s)));
		}
		if (_list.Children.Count == 0) _list.Children.Add(Kit.T("No schedules yet.", 12.5, Kit.Faint));
	}

	void Edit(Schedule schedule)
	{
		if (new ScheduleDialog(schedule).ShowDialog() == true) Render();
	}
}

/// <summary>Create, edit or remove one schedule.</summary>
public sealed class ScheduleDialog : Dialog
{
	/// <summary>
	/// Id 0 marks an unsaved schedule: the title reads "New schedule" and there is no remove link.
	/// </summary>
	public ScheduleDialog(Schedule s)
	{
		var name = Kit.Input(280, s.Name);
		var from = Kit.Input(80, Ux.Time(s.Start));
		var to = Kit.Input(80, Ux.Time(s.End));
		var level = s.Level;
		var note = Kit.T("", 12.5, Kit.Bad, wrap: true);
		note.Visibility = Visibility.Collapsed;

		void Save()
		{
			// Ux.Time returns a negative number for text it cannot read. If either time is
			// unreadable, the note is shown, the dialog stays open and the schedule is not
			// touched.
			var start = Ux.Time(from.Text);
			var end = Ux.Time(to.Text);
			if (start < 0 || end < 0)
			{
				note.Text = "Type both times as hours and minutes, such as 09:00.";
				note.Visibility = Visibility.Visible;
				return;
			}
			// A blank name becomes "Schedule".
			s.Name = name.Text.Trim() is { Length: > 0 } n ? n : "Schedule";
			s.Start = start;
			s.End = end;
			s.Level = level;
			App.Data.Save(s);
			DialogResult = true;
		}

		void Remove()
		{
			if (!Confirm("Remove schedule", $"Remove \"{s.Name}\"?", "Remove")) return;
			// The dialog returns true after removal too, so the page re-renders without the
			// schedule.
			App.Data.DeleteSchedule(s.Id);
			DialogResult = true;
		}

		var remove = s.Id == 0 ? null : Kit.Link("Remove schedule", Remove);
		if (remove != null) remove.Foreground = Kit.Bad;

		Title = s.Id == 0 ? "New schedule" : "Edit schedule";
		Width = 480;
		Body = Kit.Stack(14,
			Kit.Header(Title, "Keeps the PC awake every day between two times. The same time twice means the whole day."),
			Kit.Stack(3, Kit.T("Name"), name),
			Kit.Stack(3, Kit.T("Every day from"), Kit.Row(from, "to", to)),
			Kit.Stack(6, Kit.T("How awake"), Ux.Levels(level, l => level = l)),
			note,
			Kit.Bar(new Border(), remove, Kit.Btn("Cancel", () => DialogResult = false), Kit.Btn("Save", Save, true)));
	}
}
