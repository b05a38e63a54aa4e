using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Espresso.Ui;

/// <summary>The house colours and the small widget makers every page uses.</summary>
public static class Kit
{
	// The brushes stay the same objects for the life of the app: a theme change recolours them in place.
	public static readonly SolidColorBrush Bg = new(), Panel = new(), Panel2 = new(), Line = new(), Fg = new(), Dim = new(), Faint = new(),
		Accent = new(), OnAccent = new(), Good = new(), Bad = new(), Watch = new(), Blue = new();

	/// <summary>The height of a button or a box.</summary>
	public const double Ctl = 32;

	/// <summary>The theme changed: whatever picks between brushes picks again.</summary>
	public static event Action? ThemeChanged;

	public static void Apply(bool dark)
	{
		// Both lists must keep the order and length of brushes below, 13 entries each.
		var colours = dark
			? new[] { "#16120F", "#201914", "#2C241E", "#3A302A", "#F2ECE6", "#B0A6A0", "#7E746E", "#D9A066", "#201914", "#6CC287", "#E0736A", "#E3B341", "#6FA8DC" }
			: new[] { "#F6F2EE", "#FFFFFF", "#EFE8E1", "#E0D6CC", "#201914", "#6B5F57", "#9A8F87", "#B0733A", "#FFFFFF", "#2E8B57", "#C0392B", "#B7791F", "#2B6CB0" };
		var brushes = new[] { Bg, Panel, Panel2, Line, Fg, Dim, Faint, Accent, OnAccent, Good, Bad, Watch, Blue };
		// Recolours the existing brushes, so every element that already holds one updates without
		// being rebuilt.
		for (var i = 0; i < brushes.Length; i++) brushes[i].Color = (Color)ColorConverter.ConvertFromString(colours[i]);
		// Lets anything that looks the brush up by the key "OnAccent" get this same object.
		Application.Current.Resources["OnAccent"] = OnAccent;
		ThemeChanged?.Invoke();
	}

	/// <summary>
	/// A new brush each call, so Apply does not recolour it. It has to be made again after
	/// ThemeChanged.
	/// </summary>
	public static SolidColorBrush Alpha(SolidColorBrush colour, byte alpha) => new(Color.FromArgb(alpha, colour.Color.R, colour.Color.G, colour.Color.B));

	public static TextBlock T(string text, double size = 13, Brush? fg = null, bool bold = false, bool wrap = false) => new()
	{
		Text = text, FontSize = size, Foreground = fg ?? Fg, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
		TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center,
	};

	/// <summary>The small capitals over a card.</summary>
	public static TextBlock Caption(string text)
	{
		var t = T(text.ToUpperInvariant(), 11.5, Faint, bold: true);
		t.Margin = new Thickness(0, 0, 0, 8);
		return t;
	}

	/// <summary>A dialog's title with a line under it.</summary>
	public static StackPanel Header(string title, string sub) => Stack(4, T(title, 20, bold: true), T(sub, 13, Dim, wrap: true));

	/// <summary>Children one under the other, <paramref name="gap"/> apart.</summary>
	public static StackPanel Stack(double gap, params UIElement?[] kids)
	{
		var panel = new StackPanel();
		// OfType skips nulls, so optional children can be passed as null.
		foreach (var kid in kids.OfType<FrameworkElement>())
		{
			// The gap goes only above the second child and later ones. A margin the caller already
			// set is kept.
			if (panel.Children.Count > 0 && kid.Margin == default) kid.Margin = new Thickness(0, gap, 0, 0);
			panel.Children.Add(kid);
		}
		return panel;
	}

	/// <summary>Things side by side, centred on one line; a string is dim text.</summary>
	public static StackPanel Row(params object[] parts)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal };
		foreach (var part in parts)
		{
			// Anything that is not an element, such as a string, becomes dim text.
			var kid = part as FrameworkElement ?? T(part.ToString() ?? "", 13, Dim);
			kid.VerticalAlignment = VerticalAlignment.Center;
			if (row.Children.Count > 0 && kid.Margin == default) kid.Margin = new Thickness(8, 0, 0, 0);
			row.Children.Add(kid);
		}
		return row;
	}

	/// <summary>A body with an optional lead on the left and buttons on the right.</summary>
	public static DockPanel Bar(UIElement body, UIElement? lead, params UIElement[] actions)
	{
		var bar = new DockPanel();
		if (lead != null) { DockPanel.SetDock(lead, Dock.Left); bar.Children.Add(lead); }
		var right = Row(actions);
		DockPanel.SetDock(right, Dock.Right);
		bar.Children.Add(right);
		// The body is added last, so it fills the space left between the lead and the actions.
		bar.Children.Add(body);
		return bar;
	}

	/// <summary>Equal tiles in a row, each on a card.</summary>
	public static UniformGrid Tiles(params UIElement[] kids)
	{
		var grid = new UniformGrid { Rows = 1 };
		foreach (var kid in kids)
		{
			var card = Card(kid, 16);
			// Tiles are 7 pixels apart, with nothing before the first.
			card.Margin = new Thickness(grid.Children.Count == 0 ? 0 : 7, 0, 0, 0);
			grid.Children.Add(card);
		}
		return grid;
	}

	public static Border Card(UIElement body, double padding = 20) => new()
	{
		Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
		Padding = new Thickness(padding), Child = body,
	};

	/// <summary>Makes <paramref name="window"/> a borderless card on top, the cup beside <paramref name="body"/>, that does not take the focus when shown.</summary>
	public static void Popup(Window window, UIElement body)
	{
		window.WindowStyle = WindowStyle.None;
		// WPF only allows transparency with WindowStyle.None, and it must be set before the window
		// is shown.
		window.AllowsTransparency = true;
		window.Background = Brushes.Transparent;
		window.ShowInTaskbar = false;
		// The window does not take the focus when shown. EndingSoon also adds WS_EX_NOACTIVATE for
		// clicks.
		window.ShowActivated = false;
		window.Topmost = true;
		window.SizeToContent = SizeToContent.WidthAndHeight;
		window.ResizeMode = ResizeMode.NoResize;
		window.FontFamily = new FontFamily("Segoe UI");

		var cup = MainWindow.Logo(36);
		cup.Margin = new Thickness(0, 0, 12, 0);
		cup.VerticalAlignment = VerticalAlignment.Top;
		var row = new StackPanel { Orientation = Orientation.Horizontal };
		row.Children.Add(cup);
		row.Children.Add(body);
		// The 12-pixel margin leaves room inside the transparent window for the drop shadow.
		window.Content = new Border
		{
			Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 18, 14), Margin = new Thickness(12),
			Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.35 },
			Child = row,
		};
	}

	public static Button Btn(string text, Action click, bool primary = false)
	{
		var button = new Button
		{
			Content = text, MinHeight = Ctl, Padding = new Thickness(14, 0, 14, 0), BorderThickness = new Thickness(1),
			Background = primary ? Accent : Panel2, Foreground = primary ? OnAccent : Fg, BorderBrush = primary ? Accent : Line,
			Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left,
		};
		button.Click += (_, _) => click();
		return button;
	}

	public static TextBlock Link(string text, Action click, double size = 13)
	{
		var link = T(text, size, Accent);
		link.Cursor = Cursors.Hand;
		link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
		link.MouseLeave += (_, _) => link.TextDecorations = null;
		link.MouseLeftButtonUp += (_, _) => click();
		return link;
	}

	/// <summary>Opens a web page in the browser.</summary>
	public static void Open(string url) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

	public static TextBox Input(double width, string text = "") => new()
	{
		Text = text, Width = width, Height = Ctl, Padding = new Thickness(6, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center,
		Background = Panel, Foreground = Fg, BorderBrush = Line, CaretBrush = Fg,
	};

	/// <summary>A box for a number between <paramref name="min"/> and <paramref name="max"/>; Ux.Int and Ux.Num read it back.</summary>
	public static TextBox Number(double value, string min, string max, double width)
	{
		// Invariant culture, so the box shows "1.5" and not "1,5" in any locale.
		var box = Input(width, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		box.ToolTip = $"From {min} to {max}";
		return box;
	}

	public static CheckBox Check(string text) => new() { Content = text, Foreground = Fg, FontSize = 13 };

	/// <summary>A label on the left of its control.</summary>
	public static DockPanel Field(string label, UIElement control)
	{
		var text = T(label, 13, Fg);
		text.Margin = new Thickness(0, 0, 16, 0);
		DockPanel.SetDock(text, Dock.Left);
		// LastChildFill is false, so the control keeps its own width instead of stretching.
		var row = new DockPanel { LastChildFill = false };
		row.Children.Add(text);
		row.Children.Add(control);
		return row;
	}

	/// <summary>Pills of which one is chosen at a time; the choices are held in each Chip's Value.</summary>
	public static StackPanel Pills((string Text, int Value)[] options, int initial, Action<int> pick)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal };
		foreach (var (text, value) in options)
		{
			var chip = new Chip(text, value == initial, value);
			// The pills are updated before pick is called, so the new choice already shows on when
			// pick runs.
			chip.Toggled += () => { SetPill(row, value); pick(value); };
			row.Children.Add(chip);
		}
		return row;
	}

	public static void SetPill(StackPanel pills, int value)
	{
		// Value is an object, so a chip whose Value is not an int is always off.
		foreach (var chip in pills.Children.OfType<Chip>()) chip.On = chip.Value is int v && v == value;
	}
}
