using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>One page of the window's body.</summary>
public abstract class PageBase : UserControl
{
	/// <summary>The caption shown while this page is open.</summary>
	public abstract string Title { get; }

	/// <summary>Runs each time the page appears.</summary>
	public virtual void Shown() { }
}

/// <summary>Shared parsing, formatting and widgets for the window&apos;s pages.</summary>
public static class Ux
{
	/// <summary>A number out of <paramref name="box"/> - blank or rubbish falls back.</summary>
	public static int Int(TextBox box, int fallback, int min, int max)
		=> int.TryParse(box.Text.Trim(), out var n) ? Math.Clamp(n, min, max) : fallback;

	/// <summary>A decimal number regardless of whether the dot or the comma is used.</summary>
	public static double Num(TextBox box, double fallback, double min, double max)
		=> double.TryParse(box.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out var n) ? Math.Clamp(n, min, max) : fallback;

	/// <summary>Reads &quot;HH:mm&quot; - &quot;2130&quot; and &quot;21.30&quot; too - into minutes past midnight, or -1.</summary>
	public static int Time(string text)
	{
		text = text.Trim().Replace('.', ':');
		if (!text.Contains(':') && text.Length is 3 or 4 && text.All(char.IsDigit))
			text = text[..^2] + ":" + text[^2..];
		var bits = text.Split(':');
		if (bits.Length is > 2 or 0 || !int.TryParse(bits[0], out var h) || h is < 0 or > 23)
			return -1;
		var m = 0;
		if (bits.Length is 2 && (!int.TryParse(bits[1], out m) || m is < 0 or > 59))
			return -1;
		return h * 60 + m;
	}

	/// <summary>801 -&gt; &quot;13:21&quot;.</summary>
	public static string Time(int minutes) => $"{minutes / 60:00}:{minutes % 60:00}";

	/// <summary>A tinted strip that says something about the current state, with optional action.</summary>
	public static Border Banner(string text, SolidColorBrush colour, UIElement? action = null)
	{
		var row = new DockPanel();
		if (action is FrameworkElement f)
		{
			f.Margin = new Thickness(14, 0, 0, 0);
			f.VerticalAlignment = VerticalAlignment.Center;
			DockPanel.SetDock(f, Dock.Right);
			row.Children.Add(f);
		}
		row.Children.Add(Kit.T(text, 12.5, Kit.Fg, wrap: true));
		return new Border
		{
			Background = Kit.Alpha(colour, 34),
			BorderBrush = Kit.Alpha(colour, 110), BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10),
			Child = row,
		};
	}

	/// <summary>A Segoe glyph as an icon.</summary>
	public static TextBlock Icon(string glyph, double size, Brush? fg = null) => new()
	{
		Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size,
		Foreground = fg ?? Kit.Fg, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
	};

	/// <summary>&#x24d8; that says <paramref name="text"/> when hovered — the same bubble everywhere, so the window describes itself without a paragraph under every setting.</summary>
	public static TextBlock Info(string title, string text)
	{
		var dot = Icon("\uE946", 14, Kit.Faint);
		dot.ToolTip = new ToolTip
		{
			Content = new TextBlock
			{
				Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 380,
			},
		};
		dot.Cursor = System.Windows.Input.Cursors.Hand;
		dot.Margin = new Thickness(8, 0, 0, 0);
		// A click opens the text in a dialog as well - the tooltip vanishes the instant the pointer moves off the small dot.
		dot.MouseLeftButtonUp += (_, _) => Dialog.Note(title, text);
		return dot;
	}

	/// <summary>The small caption over a card - with <paramref name="info"/>, the same &#x24d8; as beside every setting, so each card can describe itself on demand.</summary>
	public static StackPanel Heading(string text, string? info = null)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
		var head = Kit.Caption(text);
		head.Margin = new Thickness(0);
		head.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add(head);
		if (info != null)
			// The dialog's title is the caption with only its first letter capitalised.
			row.Children.Add(Info(char.ToUpper(text[0]) + text[1..].ToLowerInvariant(), info));
		return row;
	}

	/// <summary>A standard card holding one piece of the window: heading (with its &#x24d8;) over the body.</summary>
	public static Border Card(string heading, string info, UIElement body)
		=> Kit.Card(Kit.Stack(0, Heading(heading, info), body));

	/// <summary>A row that wraps - pills and chips reflow with the window instead of crushing together.</summary>
	public static WrapPanel Wrap(params UIElement[] kids)
	{
		var panel = new WrapPanel();
		foreach (var kid in kids) panel.Children.Add(kid);
		return panel;
	}

	/// <summary>The two ways of keeping the machine awake.</summary>
	public static StackPanel Levels(Level initial, Action<Level> pick)
		=> Kit.Pills(new[] { ("Keep the PC awake; the screen may turn off", (int)Level.System), ("Keep the screen on too", (int)Level.Display) },
			(int)initial, v => pick((Level)v));

	/// <summary>Selects the pill matching <paramref name="level"/> — for when a second instance changed it.</summary>
	public static void SetLevel(StackPanel pills, Level level) => Kit.SetPill(pills, (int)level);

	/// <summary>What happens once time or a listed process runs out.</summary>
	public static (string, long)[] ThenOptions => [("Do nothing", (long)Then.Nothing), ("Sleep", (long)Then.Sleep), ("Hibernate", (long)Then.Hibernate), ("Shut down", (long)Then.Shutdown), ("Lock", (long)Then.Lock)];

	/// <summary>A row of a list being watched: switch on the left, name &amp; note in the middle, Edit on the right.</summary>
	/// <param name="glyph">The item&apos;s icon - omitted when there is none.</param>
	public static Border ItemRow(bool on, Action<bool> toggle, string name, string detail, TextBlock? live, Action edit, string? glyph = null)
	{
		var chip = new Chip(on ? "On" : "Off", on) { Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, MinWidth = 52 };
		chip.Toggled += () => toggle(chip.On);

		var text = Kit.Stack(2, Kit.T(name, 14, bold: true), Kit.T(detail, 12.5, Kit.Dim, wrap: true));
		if (live != null) { live.Margin = new Thickness(0, 2, 0, 0); text.Children.Add(live); }

		var editLink = Kit.Link("Edit", edit);
		editLink.VerticalAlignment = VerticalAlignment.Center;
		editLink.Margin = new Thickness(14, 0, 0, 0);

		var row = new DockPanel();
		DockPanel.SetDock(chip, Dock.Left);
		DockPanel.SetDock(editLink, Dock.Right);
		row.Children.Add(chip);
		if (glyph != null) // A picture of the thing being watched, tinted while it is switched on.
		{
			var icon = Icon(glyph, 20, on ? Kit.Accent : Kit.Dim);
			icon.Margin = new Thickness(0, 0, 14, 0);
			icon.VerticalAlignment = VerticalAlignment.Center;
			DockPanel.SetDock(icon, Dock.Left);
			row.Children.Add(icon);
		}
		row.Children.Add(editLink);
		row.Children.Add(text);

		return new Border
		{
			BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 0, 1),
			Padding = new Thickness(0, 10, 0, 10), Child = row,
		};
	}
}

/// <summary>A press-button that reads as a pill - the same vocabulary the forms use for choices.</summary>
public sealed class Chip : Border
{
	public event Action? Toggled;
	private readonly TextBlock _text;
	private bool _on;

	/// <summary>Anything the user attached - the key of the process, the level this day type swaps to.</summary>
	public object? Value;

	public Chip(string text, bool on = false, object? value = null)
	{
		Value = value;
		_text = Kit.T(text, 12.5, Kit.Dim, bold: true);
		_text.HorizontalAlignment = HorizontalAlignment.Center;
		Child = _text;
		CornerRadius = new CornerRadius(15);
		Padding = new Thickness(13, 6, 13, 6);
		Margin = new Thickness(0, 0, 8, 8);
		BorderThickness = new Thickness(1);
		Cursor = System.Windows.Input.Cursors.Hand;
		MouseLeftButtonUp += (_, e) => { e.Handled = true; if (!IsEnabled) return; On = !On; Toggled?.Invoke(); };
		Loaded += (_, _) => { Kit.ThemeChanged += Paint; Paint(); };
		Unloaded += (_, _) => Kit.ThemeChanged -= Paint;
		_on = on;
		Paint();
	}

	public bool On
	{
		get => _on;
		set
		{
			_on = value;
			if (_text.Text is "On" or "Off") _text.Text = value ? "On" : "Off";
			Paint();
		}
	}

	private void Paint()
	{
		Background = _on ? Kit.Accent : Kit.Panel;
		BorderBrush = _on ? Kit.Accent : Kit.Line;
		_text.Foreground = _on ? (Brush)Application.Current.Resources["OnAccent"] : Kit.Dim;
	}
}

/// <summary>A combo box as a pill - the same vocabulary the settings forms use for a choice.</summary>
public sealed class Picker : Border
{
	public long Value { get; private set; }
	public event Action<long>? Picked;

	private readonly TextBlock _text = Kit.T("", 13);
	private readonly Popup _popup = new() { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom, VerticalOffset = 4 };
	private readonly StackPanel _list = new();
	private List<(string Text, long Value)> _options = [];

	public Picker(double width = 220)
	{
		Width = width;
		HorizontalAlignment = HorizontalAlignment.Left;
		Background = Kit.Panel; BorderBrush = Kit.Line; BorderThickness = new Thickness(1);
		CornerRadius = new CornerRadius(6); Padding = new Thickness(10, 6, 8, 6);
		Cursor = System.Windows.Input.Cursors.Hand;

		// The chevron is on the Right, drawn first, so the caption's ellipsis cuts before the arrow instead of on top of it.
		var arrow = new TextBlock
		{
			Text = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center,
		};
		var row = new DockPanel();
		DockPanel.SetDock(arrow, Dock.Right);
		row.Children.Add(arrow);
		row.Children.Add(_text);
		Child = row;
		_popup.PlacementTarget = this;
		_popup.Child = new Border
		{
			Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(6), Padding = new Thickness(4), MinWidth = width,
			Child = new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list },
		};
		MouseLeftButtonUp += (_, _) => _popup.IsOpen = true;
	}

	/// <summary>A picker holding <paramref name="options"/> from the start.</summary>
	public Picker(IEnumerable<(string Text, long Value)> options, double width = 220) : this(width) => SetOptions(options);

	/// <summary>Replaces the choices, keeping the value selected if it is among them.</summary>
	public void SetOptions(IEnumerable<(string Text, long Value)> options, long? select = null)
	{
		_options = [.. options];
		_list.Children.Clear();
		foreach (var (text, value) in _options)
		{
			var item = new Border { Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(4), Background = Brushes.Transparent, Child = Kit.T(text) };
			item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
			item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
			item.MouseLeftButtonUp += (_, e) => { e.Handled = true; _popup.IsOpen = false; Select(value); Picked?.Invoke(value); };
			_list.Children.Add(item);
		}
		var want = select ?? Value;
		Select(_options.Any(o => o.Value == want) ? want : _options.FirstOrDefault().Value);
	}

	public void Select(long value)
	{
		Value = value;
		_text.Text = _options.FirstOrDefault(o => o.Value == value).Text ?? "";
	}
}

/// <summary>Relative bars at fixed scale, captioned - usage by the hour.</summary>
public sealed class Bars : Grid
{
	public double BarHeight = 150;

	/// <summary><paramref name="max"/> is the full height - a shared scale keeps one busy hour from flattening the rest.</summary>
	public void Set(IReadOnlyList<(string Caption, double Awake, double Espresso, string Tip)> items, double max)
	{
		Children.Clear();
		ColumnDefinitions.Clear();
		RowDefinitions.Clear();
		RowDefinitions.Add(new RowDefinition { Height = new GridLength(BarHeight) });
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		max = Math.Max(max, 1);
		for (var i = 0; i < items.Count; i++)
		{
			ColumnDefinitions.Add(new ColumnDefinition());
			var (caption, awake, espresso, tip) = items[i];
			foreach (var (value, fill, inset) in new[] { (awake, (Brush)Kit.Panel2, 3.0), (espresso, (Brush)Kit.Accent, 9.0) })
			{
				var bar = new Border
				{
					Height = Math.Max(value > 0 ? 3 : 1, BarHeight * Math.Min(value, max) / max),
					VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(inset, 0, inset, 0), MaxWidth = 46 - (inset - 3) * 2,
					CornerRadius = new CornerRadius(3, 3, 0, 0), Background = fill, ToolTip = tip,
				};
				Grid.SetColumn(bar, i);
				Children.Add(bar);
			}
			var label = Kit.T(caption, 10.5, Kit.Faint);
			label.HorizontalAlignment = HorizontalAlignment.Center;
			label.Margin = new Thickness(0, 6, 0, 0);
			Grid.SetRow(label, 1);
			Grid.SetColumn(label, i);
			Children.Add(label);
		}
	}
}

/// <summary>A catalogue grid in the house language: rounded panel, soft header, hairline divider.</summary>
public sealed class Table : Grid
{
	private readonly (string Header, double Width, bool Right)[] _cols;

	public Table(params (string Header, double Width, bool Right)[] cols)
	{
		_cols = cols;
		foreach (var (_, width, _) in cols)
			ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
		SetRows(Array.Empty<string[]>(), empty: "Nothing to show yet.");
	}

	/// <summary><paramref name="click"/> turns a row into a button — a hit target spans the whole row, and the cells then refuse hit-testing.</summary>
	public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.", Action<int>? click = null, bool wrap = false)
	{
		Children.Clear();
		RowDefinitions.Clear();
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		if (_cols.Any(c => c.Header != ""))
		{
			for (var c = 0; c < _cols.Length; c++) Add(Kit.T(_cols[c].Header, 11.5, Kit.Dim, bold: true), 0, c, 0, 8);
			var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
			SetColumnSpan(rule, _cols.Length);
			Children.Add(rule);
		}
		if (rows.Count == 0)
		{
			RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var none = Kit.T(empty, 12.5, Kit.Faint, wrap: true);
			none.Margin = new Thickness(0, 10, 0, 4);
			SetRow(none, 1);
			SetColumnSpan(none, _cols.Length);
			Children.Add(none);
			return;
		}
		for (var r = 0; r < rows.Count; r++)
		{
			RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			if (click != null)
			{
				// A transparent hit target over the whole row, painted on hover - whichever cell the pointer settles on.
				var hit = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(4), Margin = new Thickness(-6, 3, -6, -4), Cursor = System.Windows.Input.Cursors.Hand };
				var row = r;
				hit.MouseEnter += (_, _) => hit.Background = Kit.Panel2;
				hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
				hit.MouseLeftButtonUp += (_, _) => click(row);
				SetRow(hit, r + 1);
				SetColumnSpan(hit, _cols.Length);
				Children.Add(hit);
			}
			for (var c = 0; c < _cols.Length && c < rows[r].Length; c++)
			{
				var text = rows[r][c];
				var fg = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
				var cell = Kit.T(text, 12.5, fg, wrap: wrap);
				cell.IsHitTestVisible = click == null; // Clicks on a cell should reach the row behind it.
				Add(cell, r + 1, c, 7, 0);
			}
		}
	}

	private void Add(TextBlock t, int row, int col, double top, double bottom)
	{
		t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
		t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
		SetRow(t, row);
		SetColumn(t, col);
		Children.Add(t);
	}
}
