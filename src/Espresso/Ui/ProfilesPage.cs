/*
 * Lists the saved profiles as cards, each with its level, the names of its rules and Apply and
 * Edit buttons. It can also create a profile from the level set in App.Cfg and the rules now
 * enabled. Render rebuilds the list from App.Data on every show, after a dialog returns true, and
 * on App.StateChanged while the page is visible, so the "applied" mark follows App.Cfg.ProfileId.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>Named combinations of a level and rules, with a way to start one.</summary>
public sealed class ProfilesPage : PageBase
{
    public override string Title => "Profiles";

    readonly StackPanel _list = new StackPanel();

    public ProfilesPage()
    {
        Content = Kit.Stack(14,
            Kit.Card(Kit.Row(Kit.T("A level and a set of rules under one name.", 13.5, Kit.Dim), Ux.Info("Profiles", "Applying a profile switches on exactly its rules and makes its level the one a click on the tray icon starts with. Profiles are also on the Now page and in the notification-area menu.")), 16),
            _list,
            Kit.Btn("New profile from what is on now", () =>
            {
                // The new profile is only kept if ProfileDialog returns true.
                var p = new Profile { Name = "My profile", Level = App.Cfg.Level,
                    Rules = App.Data.Rules().Where(r => r.Enabled).Select(r => r.Id).ToList() };
                if (new ProfileDialog(p).ShowDialog() == true) Render();
            }, false));
        // Only a visible page re-renders here. A hidden page catches up in Shown.
        App.StateChanged += () => { if (IsVisible) Render(); };
    }

    public override void Shown() => Render();

    void Render()
    {
        // Clearing first stops cards piling up on repeated renders.
        _list.Children.Clear();
        var rules = App.Data.Rules();
        foreach (var p in App.Data.Profiles())
        {
            var applied = App.Cfg.ProfileId == p.Id;
            // A rule id in the profile with no matching rule gives no name. If none match, the
            // card shows the "No rules" text.
            var names = rules.Where(r => p.Rules.Contains(r.Id)).Select(r => r.Name).ToList();
            var card = Kit.Card(Kit.Bar(Kit.Stack(4,
                Kit.T(p.Name + (applied ? "  ·  applied" : ""), 16, applied ? Kit.Accent : Kit.Fg, true),
                Kit.T(Words.Short(p.Level) + ": " + Words.Of(p.Level), 12.5, Kit.Dim),
                Kit.T(names.Count == 0 ? "No rules: awake only when started by hand or by a schedule."
                      : "Rules: " + string.Join("; ", names), 12.5, Kit.Dim, wrap: true)),
                null, Kit.Btn("Apply", () => App.ApplyProfile(p), false),
                Kit.Btn("Edit", () => { if (new ProfileDialog(p).ShowDialog() == true) Render(); })), 16);
            card.Margin = new Thickness(0, 0, 0, 10);
            _list.Children.Add(card);
        }
        // The placeholder is added only when no profile card was added.
        if (_list.Children.Count == 0) _list.Children.Add(Kit.T("No profiles yet.", 12.5, Kit.Faint));
    }
}
