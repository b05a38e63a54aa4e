/*
 * Owns the notification-area icon and its context menu. A left click toggles keeping awake at the
 * configured level. Paint swaps the icon only when the engine's holding state flips, but rewrites
 * the tooltip on every call. The menu is rebuilt from current data each time it opens: an open
 * item, profiles with a check on the active one, a disabled line per enabled rule with the
 * engine's status, and Quit. Dispose hides the icon before releasing it and the menu.
 */
using System.Windows;
using Espresso.Core;
using Forms = System.Windows.Forms;

namespace Espresso.Ui;

/// <summary>The cup in the notification area: full while holding; a click switches keeping awake on or off.</summary>
public sealed class Tray : IDisposable
{
	readonly Forms.NotifyIcon _icon = new() { Visible = true };
	readonly Forms.ContextMenuStrip _menu = new();
	/// <summary>
	/// Null until the first Paint, so that call always sets an icon.
	/// </summary>
	bool? _full;

	public Tray()
	{
		_icon.ContextMenuStrip = _menu;
		_icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) App.Engine.Toggle(App.Cfg.Level); };
		// The menu is refilled here, and Cancel is set to false so it opens with the items just
		// added.
		_menu.Opening += (_, e) => { Menu(); e.Cancel = false; };
		Paint();
	}

	/// <summary>Redraws the cup and the tooltip for what the engine decided.</summary>
	public void Paint()
	{
		var now = App.Engine.Now;
		if (_full != now.Holding)
		{
			var old = _icon.Icon;
			_icon.Icon = TrayArt.Cup(now.Holding, Forms.SystemInformation.SmallIconSize.Width * 2);
			// The old icon is released only after the new one has replaced it.
			old?.Dispose();
			_full = now.Holding;
		}
		var tip = "Espresso: " + now.Sentence;
		// The tooltip is limited to 127 characters. A longer one is cut to 126 and gets "…",
		// giving exactly 127.
		_icon.Text = tip.Length > 127 ? tip[..126] + "…" : tip;
	}

	void Menu()
	{
		_menu.Items.Clear();
		_menu.Items.Add("Open Espresso", null, (_, _) => Open());

		var profiles = new Forms.ToolStripMenuItem("Profiles");
		foreach (var p in App.Data.Profiles())
			profiles.DropDownItems.Add(new Forms.ToolStripMenuItem(p.Name, null, (_, _) => App.ApplyProfile(p)) { Checked = App.Cfg.ProfileId == p.Id });
		_menu.Items.Add(profiles);

		var status = App.Engine.Now.RuleStatus;
		var rules = App.Data.Rules().Where(r => r.Enabled).ToList();
		if (rules.Count > 0) _menu.Items.Add(new Forms.ToolStripSeparator());
		foreach (var r in rules)
			_menu.Items.Add(new Forms.ToolStripMenuItem($"{r.Name}: {(status != null && status.TryGetValue(r.Id, out var s) ? s : "waiting")}") { Enabled = false });

		_menu.Items.Add(new Forms.ToolStripSeparator());
		_menu.Items.Add("Quit", null, (_, _) => Application.Current.Shutdown());
	}

	static void Open()
	{
		var window = Application.Current.MainWindow;
		window.Show();
		// A minimized window is restored before it is activated.
		if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
		window.Activate();
	}

	public void Dispose()
	{
		_icon.Visible = false;
		_icon.Dispose();
		_menu.Dispose();
	}
}
