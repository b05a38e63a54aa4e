/*
 * Lists the rules, each with a switch, a summary and a live status line. Render rebuilds the list
 * when the page is shown, when the engine's state changes while the page is visible, and after an
 * edit dialog saves. _live pairs each rule with its status text. Status rewrites only those texts
 * from the engine's latest decision, which a one-second timer does while the page is visible, and
 * a switch change does at once after saving the rule.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>The rules: each keeps the PC awake while its test holds.</summary>
public sealed class RulesPage : PageBase
{
	public override string Title => "Rules";

	readonly StackPanel _list = new();
	/// <summary>
	/// Filled by Render alongside the list, and read by Status.
	/// </summary>
	readonly List<(Rule Rule, TextBlock Text)> _live = [];
	readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

	public RulesPage()
	{
		Content = Kit.Stack(14,
			Kit.Card(Kit.Row(Kit.T("Keep the PC awake while something is going on.", 13.5, Kit.Dim), Ux.Info("Rules", "A rule that is switched on keeps the PC awake while its test holds, for example while a download runs or a program is full-screen, and lets it go a little after the test stops holding. A rule can also put the PC to sleep, hibernate, shut it down or lock it when it ends.")), 16),
			Kit.Card(_list, 16),
			Kit.Btn("New rule", () => Edit(new Rule { Enabled = true })));
		// A hidden page skips the rebuild, and Shown rebuilds it when it comes back.
		App.StateChanged += () => { if (IsVisible) Render(); };
		// The status counts seconds, which the engine does not report as a change.
		_timer.Tick += (_, _) => { if (IsVisible) Status(); };
		_timer.Start();
	}

	public override void Shown() => Render();

	void Render()
	{
		_list.Children.Clear();
		_live.Clear();
		foreach (var rule in App.Data.Rules())
		{
			var r = rule;
			// For example: the short level words, then " · then " with the follow-up action when
			// there is one, then " · only on mains power" for mains-only rules.
			var detail = Words.Short(r.Level)
				+ (r.Then == Then.Nothing ? "" : " · then " + Words.Of(r.Then))
				+ (r.MainsOnly ? " · only on mains power" : "");
			var live = Kit.T("", 12.5, Kit.Faint, wrap: true);
			_live.Add((r, live));
			_list.Children.Add(Ux.ItemRow(r.Enabled, on => { r.Enabled = on; App.Data.Save(r); Status(); }, r.Name, detail, live, () => Edit(r)));
		}
		// With no rules, only this line is shown, and _live stays empty, so Status has nothing to
		// update.
		if (_list.Children.Count == 0) _list.Children.Add(Kit.T("No rules yet.", 12.5, Kit.Faint));
		Status();
	}

	/// <summary>Each rule's line from the engine's latest decision.</summary>
	void Status()
	{
		var now = App.Engine.Now;
		foreach (var (rule, text) in _live)
		{
			// A rule that is off reads "Off". An enabled rule shows the engine's text for its id,
			// or nothing when there is no status map or no entry for it.
			text.Text = !rule.Enabled ? "Off" : now.RuleStatus?.GetValueOrDefault(rule.Id) ?? "";
			// The accent colour marks an enabled rule that is among the engine's current sources
			// of kind "rule".
			text.Foreground = rule.Enabled && now.Sources.Any(s => s.Kind == "rule" && s.Id == rule.Id) ? Kit.Accent : Kit.Faint;
		}
	}

	void Edit(Rule rule)
	{
		// The list is rebuilt only when the dialog returns true, after a save or removal; Cancel
		// leaves it as it is.
		if (new RuleDialog(rule).ShowDialog() == true) Render();
	}
}
