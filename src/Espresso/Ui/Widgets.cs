using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>A wrapping row of big clickable tiles - glyph over title - of which at most one is chosen.</summary>
public sealed class Tiles : WrapPanel
{
	/// <summary>A tile was clicked; the caller decides whether to Select it.</summary>
	public event Action<long>? Clicked;

	private readonly List<(long Value, Border Box, TextBlock Glyph, TextBlock Title)> _tiles = [];

	/// <summary>The chosen tile&apos;s value, or null when none is chosen.</summary>
	public long? Selected { get; private set; }

	public Tiles((string Glyph, string Title, string Tip, long Value)[] items, double width, double glyphSize, long? selected)
	{
		foreach (var (glyph, title, tip, value) in items)
		{
			// The MDL2 font first, so plain text like "30" or "∞" falls back to Segoe UI.
			var icon = new TextBlock
			{
				Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets, Segoe UI"), FontSize = glyphSize,
				HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6),
			};
			var name = Kit.T(title, 12.5, wrap: true);
			name.HorizontalAlignment = HorizontalAlignment.Center;
			name.TextAlignment = TextAlignment.Center;
			var box = new Border
			{
				Width = width, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(8, 12, 8, 10),
				CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1.5), Background = Kit.Panel,
				Cursor = Cursors.Hand, ToolTip = tip, Child = Kit.Stack(0, icon, name),
			};
			box.MouseEnter += (_, _) => box.Background = Kit.Panel2;
			box.MouseLeave += (_, _) => box.Background = Kit.Panel;
			box.MouseLeftButtonUp += (_, e) => { e.Handled = true; Clicked?.Invoke(value); };
			_tiles.Add((value, box, icon, name));
			Children.Add(box);
		}
		Select(selected);
	}

	/// <summary>Marks the tile holding <paramref name="value"/> in the accent colour; null marks none.</summary>
	public void Select(long? value)
	{
		Selected = value;
		foreach (var (v, box, glyph, title) in _tiles)
		{
			var on = v == value;
			box.BorderBrush = on ? Kit.Accent : Kit.Line;
			glyph.Foreground = on ? Kit.Accent : Kit.Fg;
			title.Foreground = on ? Kit.Accent : Kit.Dim;
		}
	}
}

/// <summary>One figure with its caption over it and a faint line under it - a tile of the history page.</summary>
public sealed class Stat : StackPanel
{
	private readonly TextBlock _value, _sub = Kit.T("", 12, Kit.Faint, wrap: true);

	public Stat(string caption, double size)
	{
		_value = Kit.T("", size, bold: true);
		_value.Margin = new Thickness(0, 4, 0, 2);
		Children.Add(Kit.T(caption, 12.5, Kit.Dim, wrap: true));
		Children.Add(_value);
		Children.Add(_sub);
	}

	public void Set(string value, string sub)
	{
		_value.Text = value;
		_sub.Text = sub;
	}
}

/// <summary>The cup in a ring; while a timed session runs, an accent arc shows how much of it is left.</summary>
public sealed class CupDial : Grid
{
	private readonly double _size, _thick;
	private readonly Path _arc = new() { Stroke = Kit.Accent, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
	private readonly Image _cup = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

	public CupDial(double size)
	{
		_size = size;
		_thick = Math.Max(3, size / 25);
		Width = Height = size;
		_arc.StrokeThickness = _thick;
		_cup.Width = _cup.Height = size * 0.55;
		_cup.Source = MainWindow.Logo(_cup.Width).Source;
		Children.Add(new Ellipse { Stroke = Kit.Faint, StrokeThickness = _thick, Opacity = 0.5 });
		Children.Add(_arc);
		Children.Add(_cup);
		Set(false, null);
	}

	/// <summary><paramref name="left"/> is the fraction (0..1) of a timed session still to run; null draws no arc.</summary>
	public void Set(bool holding, double? left)
	{
		_cup.Opacity = holding ? 1 : 0.45; // dimmed while nothing is held
		if (left is not { } f || f <= 0) { _arc.Data = null; return; }

		// Clockwise from the top; just short of a full turn, as one arc cannot close on itself.
		var a = 2 * Math.PI * Math.Min(f, 0.9999);
		var c = _size / 2;
		var r = c - _thick / 2;
		var end = new Point(c + r * Math.Sin(a), c - r * Math.Cos(a));
		var arc = new ArcSegment(end, new Size(r, r), 0, f > 0.5, SweepDirection.Clockwise, true);
		_arc.Data = new PathGeometry([new PathFigure(new Point(c, c - r), [arc], false)]);
	}
}

/// <summary>A box that shows a keyboard shortcut and, once clicked, records the next combination pressed into it.</summary>
public sealed class HotkeyBox : Border
{
	private readonly Hotkey _key;
	private readonly Action _changed;
	private readonly TextBlock _text = Kit.T("");
	private bool _listening;

	/// <summary>Edits <paramref name="key"/> in place and calls <paramref name="changed"/> after each change.</summary>
	public HotkeyBox(Hotkey key, Action changed)
	{
		_key = key;
		_changed = changed;
		Height = Kit.Ctl;
		MinWidth = 200;
		Background = Kit.Panel; BorderThickness = new Thickness(1);
		CornerRadius = new CornerRadius(6); Padding = new Thickness(10, 0, 10, 0);
		Focusable = true;
		FocusVisualStyle = null;
		Cursor = Cursors.Hand;
		Child = _text;
		MouseLeftButtonUp += (_, e) => { e.Handled = true; Focus(); Listen(); };
		LostKeyboardFocus += (_, _) => Render();
		PreviewKeyDown += OnKey;
		Render();
	}

	/// <summary>Shows the current shortcut and stops listening.</summary>
	public void Render()
	{
		_listening = false;
		_text.Text = _key.Key == 0 ? "Off" : Describe(_key);
		_text.Foreground = _key.Key == 0 ? Kit.Dim : Kit.Fg;
		BorderBrush = Kit.Line;
	}

	private void Listen()
	{
		_listening = true;
		_text.Text = "Press the new shortcut…";
		_text.Foreground = Kit.Dim;
		BorderBrush = Kit.Accent;
	}

	private void OnKey(object sender, KeyEventArgs e)
	{
		if (!_listening) return;
		e.Handled = true;
		var k = e.Key == Key.System ? e.SystemKey : e.Key; // With Alt down, the key arrives as Key.System.
		if (k == Key.Escape)
			Render();
		else if (k == Key.Back)
		{
			_key.Key = 0;
			_changed();
			Render();
		}
		else if (k is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
			return; // A modifier alone: wait for the key that goes with it.
		else if (Keyboard.Modifiers != ModifierKeys.None)
		{
			_key.Modifiers = (uint)Keyboard.Modifiers;
			_key.Key = (uint)KeyInterop.VirtualKeyFromKey(k);
			_changed();
			Render();
		}
	}

	/// <summary>&quot;Ctrl + Alt + E&quot;.</summary>
	private static string Describe(Hotkey key)
	{
		var parts = new List<string>();
		var m = (ModifierKeys)key.Modifiers;
		if (m.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
		if (m.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
		if (m.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
		if (m.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
		var name = KeyInterop.KeyFromVirtualKey((int)key.Key).ToString();
		parts.Add(name is ['D', >= '0' and <= '9'] ? name[1..] : name); // D5 -> 5
		return string.Join(" + ", parts);
	}
}
