/*
 * Edits one profile in a dialog. The name box, a local level variable updated by the level picker,
 * and one chip per stored rule (on when the profile already lists its id) hold the edits. They are
 * written to the profile only by Save, which persists it and closes the dialog with true. Remove
 * asks for confirmation, deletes the profile and clears the configured profile id if it pointed
 * here. Id 0 marks an unsaved profile: the title reads "New profile" and there is no remove link.
 */
using System.Windows.Controls;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>Create, edit or remove one profile: its name, its level and which rules it switches on.</summary>
public sealed class ProfileDialog : Dialog
{
	public ProfileDialog(Profile p)
	{
		var name = Kit.Input(280, p.Name);
		var level = p.Level;
		var rules = Ux.Wrap([.. App.Data.Rules().Select(r => new Chip(r.Name, p.Rules.Contains(r.Id), r.Id))]);

		void Save()
		{
			// A blank or whitespace-only name becomes "My profile".
			p.Name = name.Text.Trim() is { Length: > 0 } n ? n : "My profile";
			p.Level = level;
			// The profile's rule list is replaced by the ids of the chips that are on, in the
			// order the stored rules came in. Each chip's value holds its rule id as a long.
			p.Rules = [.. rules.Children.OfType<Chip>().Where(c => c.On).Select(c => (long)c.Value!)];
			App.Data.Save(p);
			DialogResult = true;
		}

		void Remove()
		{
			if (!Confirm("Remove profile", $"Remove \"{p.Name}\"? Its rules stay as they are.", "Remove")) return;
			App.Data.DeleteProfile(p.Id);
			// Settings are written only when the active profile was this one; they are then reset
			// to 0.
			if (App.Cfg.ProfileId == p.Id)
			{
				App.Cfg.ProfileId = 0;
				App.Data.SaveSettings();
			}
			DialogResult = true;
		}

		var remove = p.Id == 0 ? null : Kit.Link("Remove profile", Remove);
		if (remove != null) remove.Foreground = Kit.Bad;

		Title = p.Id == 0 ? "New profile" : "Edit profile";
		Width = 520;
		Body = Kit.Stack(14,
			Kit.Header(Title, "Applying a profile switches on exactly its rules and makes its level the one a click on the tray icon starts with."),
			Kit.Stack(3, Kit.T("Name"), name),
			Kit.Stack(6, Kit.T("How awake"), Ux.Levels(level, l => level = l)),
			Kit.Stack(6, Kit.T("Rules"), rules.Children.Count == 0 ? Kit.T("No rules yet.", 12.5, Kit.Faint) : rules),
			Kit.Bar(new Border(), remove, Kit.Btn("Cancel", () => DialogResult = false), Kit.Btn("Save", Save, true)));
	}
}
