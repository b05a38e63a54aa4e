using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Espresso.Ui;

/// <summary>A small window in the house colours, over the main window.</summary>
public class Dialog : Window
{
	public Dialog()
	{
		Width = 480;
		SizeToContent = SizeToContent.Height;
		MaxHeight = SystemParameters.WorkArea.Height - 40;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		Background = Kit.Bg;
		FontFamily = new FontFamily("Segoe UI");
		Icon = MainWindow.Logo(32).Source;
		if (Application.Current.MainWindow is { IsVisible: true } owner && owner != this)
		{
			Owner = owner;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		else WindowStartupLocation = WindowStartupLocation.CenterScreen;
	}

	/// <summary>What the dialog shows, scrolled when it is taller than the screen.</summary>
	public UIElement Body
	{
		set => Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24, 20, 24, 20), Content = value };
	}

	/// <summary>A message with an OK button, and something more under it if given.</summary>
	public static void Note(string title, string text, UIElement? extra = null)
	{
		var d = new Dialog { Title = title, Width = extra == null ? 480 : 640 };
		d.Body = Kit.Stack(14, Kit.T(title, 18, bold: true), Kit.T(text, 13, Kit.Fg, wrap: true), extra, Kit.Btn("OK", d.Close, true));
		d.ShowDialog();
	}

	/// <summary>True when the user pressed <paramref name="yes"/>.</summary>
	public static bool Confirm(string title, string text, string yes)
	{
		var d = new Dialog { Title = title };
		d.Body = Kit.Stack(14, Kit.T(title, 18, bold: true), Kit.T(text, 13, Kit.Fg, wrap: true),
			Kit.Row(Kit.Btn(yes, () => d.DialogResult = true, true), Kit.Btn("Cancel", () => d.DialogResult = false)));
		return d.ShowDialog() == true;
	}
}
