/*
 * Builds the settings screen and its update panel. SettingsPage's constructor wires each control
 * to write into App.Cfg and persist it through App.Data.SaveSettings. Shown reloads every control
 * from configuration, the autostart state, the install-count client and a fresh power reading, so
 * the page is rebuilt from current state each time it appears. UpdatePanel works through
 * Store.Client: Check records any found update in Store.PendingUpdate, Refresh and Install read it
 * back, and Busy stops a second operation from starting while one is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Espresso.Core;
using Mint.Client;
using static Espresso.Ui.Kit;

namespace Espresso.Ui;

public sealed class SettingsPage : PageBase
{
	public override string Title => "Settings";
	private readonly CheckBox _autostart = Check("Start Espresso when I sign in to Windows");
	private readonly CheckBox _guard = Check("Switch off when the battery is low");
	private readonly CheckBox _evenIfInUse = Check("Carry on even if the PC is in use");
	private readonly CheckBox _counting = Check("Send an anonymous daily install count");

	private readonly StackPanel _themes;
	private readonly HotkeyBox _toggle;
	private readonly TextBox _percent = Input(60), _minutes = Input(60);
	private readonly TextBlock _keysNote = T("", 12.5, Watch, wrap: true);
	private readonly TextBlock _battery = T("", 12, Faint, wrap: true);
	private readonly UpdatePanel _updates = new();
	private readonly Table _about = new(("", 1, false), ("", 3, false));

	public SettingsPage()
	{
		// Theme strings map to pill indexes: "light" is 1, "dark" is 2, and any other value,
		// including "system", selects 0. Choosing 0 writes "system". The setting is saved before
		// App.ThemeSetting runs.
		_themes = Pills(new[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) },
			App.Cfg.Theme == "light" ? 1 : App.Cfg.Theme == "dark" ? 2 : 0,
			v => { App.Cfg.Theme = v == 1 ? "light" : v == 2 ? "dark" : "system"; App.Data.SaveSettings(); App.ThemeSetting(); });

		// RenderKeys comes last, so the refusal note is read only after the hotkeys have been
		// applied again.
		_toggle = new HotkeyBox(App.Cfg.ToggleKey, () => { App.Data.SaveSettings(); App.ApplyHotkeys(); RenderKeys(); });

		// --- start-up ---
		_autostart.Click += (_, _) => Autostart.Set(_autostart.IsChecked == true);

		// --- battery ---
		_guard.Click += (_, _) => Save();
		// Checkboxes save on Click, but the two text boxes save on LostFocus, so a typed number is
		// committed only when focus leaves the box.
		_evenIfInUse.Click += (_, _) => Save();
		_percent.LostFocus += (_, _) => Save();
		_minutes.LostFocus += (_, _) => Save();

		// --- counting ---
		_counting.Click += (_, _) =>
		{
			// This setting lives in the store client, not in App.Cfg, and Shown reads it back from
			// the same client.
			Store.Client.SetInstallCountingEnabled(_counting.IsChecked == true);
			Log.Write("Install count " + (_counting.IsChecked == true ? "switched on." : "switched off."));
		};

		var about = Stack(8, T("Espresso is free", 18, Accent, bold: true),
			T("No trial, no licence, nothing locked. It comes from Bratavio, which makes small, honest Windows apps.", 13, Dim, wrap: true),
			Link("See the other apps at bratavioapps.com", () => Open(Store.SiteUrl), 13));

		var counting = Stack(6, _counting,
			T("Sends only a random ID, the app version and that this is the free app, once a day. Nothing about you, this PC or what it is doing.", 12, Faint, wrap: true),
			Link("Privacy policy", () => Open(Store.PrivacyUrl), 12));

		Content = Stack(14,
			Card(about),
			Ux.Card("Updates", null, _updates),
			Ux.Card("Appearance", null, _themes),
			Ux.Card("Shortcut", "Click the shortcut, then press the new combination: at least one of Ctrl, Alt, Shift or Win, plus a key. Esc leaves it as it is; Backspace switches it off.",
				Stack(12, Field("Switch keep-awake on or off", _toggle), _keysNote)),
			Ux.Card("Battery guard", "Below this level, on battery, Espresso lets go of the PC whatever else is active: a session started by hand ends, and schedules and rules wait until the charger is back or the battery is above the level again.",
				Stack(10, _guard, Row("Below", _percent, "percent, while on battery"), _battery)),
			Ux.Card("Before a \"then do this\" action", "Either way, a 60-second warning with a Cancel button and a sound always comes first, so a PC someone is using is never shut down under them.",
				Stack(10, Row("Skip it if the keyboard or mouse was used in the last", _minutes, "minutes"), _evenIfInUse)),
			Ux.Card("Start-up", "Espresso waits in the notification area. It needs no administrator rights and uses no Windows service. A session started by hand does not carry over a restart.", _autostart),
			Ux.Card("Install count", null, counting),
			Ux.Card("About this installation", null, _about));
	}

	/// <summary>
	/// Every change rewrites all four battery and input fields together, whichever control raised
	/// it.
	/// </summary>
	private void Save()
	{
		var s = App.Cfg;
		s.BatteryGuard = _guard.IsChecked == true;
		// Ux.Int gets the current value and the range 5–95. The box is then refilled from the
		// stored value, so it shows what was kept rather than what was typed.
		s.BatteryPercent = Ux.Int(_percent, s.BatteryPercent, 5, 95);
		s.InputMinutes = Ux.Int(_minutes, s.InputMinutes, 1, 120);
		s.ActEvenIfInUse = _evenIfInUse.IsChecked == true;
		App.Data.SaveSettings();
		_percent.Text = s.BatteryPercent.ToString();
		_minutes.Text = s.InputMinutes.ToString();
		// Runs an engine tick right after the new values are stored.
		App.Engine.TickNow();
	}

	private void RenderKeys()
	{
		// When App.Keys is null, the lifted comparison null > 0 is false, so no note is shown.
		var refused = App.Keys?.Refused.Count > 0;
		_keysNote.Text = refused ? "Another program, or Windows itself, already uses this shortcut, so it will not work. Choose a different one." : "";
		_keysNote.Visibility = refused ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// Autostart state comes from Autostart.On(), not from App.Cfg.
	/// </summary>
	public override void Shown()
	{
		var s = App.Cfg;
		_autostart.IsChecked = Autostart.On();
		_guard.IsChecked = s.BatteryGuard;
		_evenIfInUse.IsChecked = s.ActEvenIfInUse;
		_counting.IsChecked = Store.Client.IsInstallCountingEnabled;
		_percent.Text = s.BatteryPercent.ToString();
		_minutes.Text = s.InputMinutes.ToString();

		_toggle.Render();
		_updates.Refresh();
		RenderKeys();

		var read = new Reading();
		Sensors.Power(read);
		// A fresh Reading is filled on every showing. Without a battery, the guard text says so
		// instead of giving a level.
		_battery.Text = read.HasBattery ? $"Right now: battery at {read.Battery}%, {(read.Mains ? "on mains power" : "on battery")}." : "This PC has no battery, so the guard has nothing to do here.";

		// In the style callback, column 0 (the labels) is dim and the values use the normal
		// foreground. The last argument is the text shown when there are no rows.
		_about.SetRows(new[]
		{
			new[] { "Version", Store.Version },
			new[] { "Rules and history", Paths.DbFile },
			new[] { "Log", Paths.LogFile },
			new[] { "Network use", "Only the Bratavio store: to look for a new version and, if switched on, the anonymous install count." }
		}, (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.");
	}
}

public sealed class UpdatePanel : StackPanel
{
	private static Button Btn(string text) => new Button { Content = text, Margin = new Thickness(0, 0, 10, 0) };

	private readonly TextBlock _text = T("", 13, null, false, true);
	private readonly Button _check = Btn("Check for updates");
	private readonly Button _install = Btn("Download and install");
	/// <summary>
	/// Set only inside Busy. It makes a click during a running check or install do nothing.
	/// </summary>
	private bool _busy;

	public UpdatePanel()
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
		row.Children.Add(_check);
		row.Children.Add(_install);
		Children.Add(_text);
		Children.Add(row);
		_install.Visibility = Visibility.Collapsed;
		// These async handlers rely on Busy to catch exceptions, so none escapes into the event
		// dispatcher.
		_check.Click += async (_, _) => await Check();
		_install.Click += async (_, _) => await Install();
		_text.Text = "You have version " + Store.Version + ".";
	}

	public void Refresh()
	{
		var u = Store.PendingUpdate;
		if (u == null) return;
		// Size is in bytes: 5242880 / 1048576 shows "5.0 MB". Null or empty Notes leave a trailing
		// newline, which TrimEnd removes.
		_text.Text = $"Version {u.Version} is available ({u.Size / 1048576.0:0.0} MB). You have {Store.Version}.\n{u.Notes}".TrimEnd();
		_install.Visibility = Visibility.Visible;
	}

	private Task Check() => Busy(async () =>
	{
		// Clearing first means a failed check leaves no stale install button or pending update
		// behind.
		_install.Visibility = Visibility.Collapsed;
		Store.PendingUpdate = null;

		try
		{
			var r = await Store.Client.CheckForUpdateAsync();
			Store.PendingUpdate = r.Update;

			// There are three outcomes. A downloadable update is shown through Refresh. An update
			// that is available but has no Update object points to the product page. Otherwise the
			// text reports that this version is current.
			if (r.Update != null) { Refresh(); return; }
			_text.Text = r.UpdateAvailable
				? $"Version {r.LatestVersion} is out. Download it from {Store.ProductUrl}."
				: "You have the latest version (" + Store.Version + ").";
		}
		catch (UpdateVerificationException e)
		{
			_text.Text = e.Message;
		}
		catch (MintUnreachableException)
		{
			_text.Text = "The update server could not be reached.";
		}
	});

	private Task Install() => Busy(async () =>
	{
		// The pattern copies the pending update into a local, so later changes to
		// Store.PendingUpdate do not affect this install.
		if (Store.PendingUpdate is not { } update) return;
		try
		{
			// Progress reports a fraction: 0.42 shows as "42%". Because Progress is created here
			// on the UI thread, its callback is posted back to that thread.
			IProgress<double> progress = new Progress<double>(p => _text.Text = $"Downloading version {update.Version}… {p * 100:0}%");
			var path = await Store.Client.DownloadUpdateAsync(update, progress);
			_text.Text = "Verified. Installing…";
			Store.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
			// The app quits only after LaunchInstaller returns. If it throws, the catches below
			// keep the app running.
			App.QuitForUpdate();
		}
		catch (UpdateVerificationException e)
		{
			_text.Text = e.Message;
		}
		catch (MintUnreachableException)
		{
			_text.Text = "The update could not be downloaded. Nothing was installed.";
		}
		catch (System.ComponentModel.Win32Exception)
		{
			_text.Text = "The installer was not allowed to start. Nothing was installed.";
		}
	});

	/// <summary>
	/// Busy is the outer net. Exceptions that the inner catches do not handle are logged in full
	/// and shown by their message, and finally releases the guard in both cases.
	/// </summary>
	private async Task Busy(Func<Task> action)
	{
		if (_busy) return;
		_busy = true;
		try { await action(); }
		catch (Exception error)
		{
			Log.Write("Update: " + error);
			_text.Text = "Something went wrong: " + error.Message;
		}
		finally { _busy = false; }
	}
}
