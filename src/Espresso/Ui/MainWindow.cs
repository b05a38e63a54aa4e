/*
 * Builds the main window: a sidebar with one chip per page and, on the right, a title above a
 * scrolling body. Clicking a chip, or the window becoming visible, calls Open, which marks that
 * page's chip, sets the title and body, and calls the page's Shown. Closing is cancelled and the
 * window hidden, so the same window and page instances live on until the app shuts down. Logo
 * draws the cup at twice the requested size, encodes it as PNG and decodes it into a WPF image.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Espresso.Ui;

/// <summary>The window: the pages on the left, the open one on the right. Closing it leaves Espresso in the notification area.</summary>
public sealed class MainWindow : Window
{
	/// <summary>
	/// Each page is created once and reused. This order sets the order of the sidebar chips, and
	/// index 0 is the page shown the first time.
	/// </summary>
	readonly PageBase[] _pages = [new NowPage(), new RulesPage(), new SchedulesPage(), new ProfilesPage(), new HistoryPage(), new SettingsPage()];
	readonly StackPanel _nav = new() { Margin = new Thickness(14, 0, 14, 0) };
	readonly ContentControl _body = new();
	readonly TextBlock _title = Kit.T("", 22, bold: true);

	public MainWindow()
	{
		Title = "Espresso";
		Width = 1040; Height = 760; MinWidth = 760; MinHeight = 520;
		Background = Kit.Bg;
		FontFamily = new FontFamily("Segoe UI");
		Icon = Logo(32).Source;

		var brand = Kit.Row(Logo(30), Kit.T("Espresso", 17, bold: true));
		brand.Margin = new Thickness(18, 20, 0, 22);
		foreach (var page in _pages)
		{
			var item = new Chip(page.Title, value: page) { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 6) };
			// The chip's value is its page. Open then sets On for every chip, so only the clicked
			// one stays marked.
			item.Toggled += () => Open((PageBase)item.Value!);
			_nav.Children.Add(item);
		}
		var side = Kit.Stack(0, brand, _nav);
		side.Width = 190;

		_title.Margin = new Thickness(0, 0, 0, 16);
		var main = new DockPanel { Margin = new Thickness(10, 22, 24, 0) };
		DockPanel.SetDock(_title, Dock.Top);
		main.Children.Add(_title);
		main.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body, Padding = new Thickness(0, 0, 0, 24) });

		var root = new DockPanel();
		DockPanel.SetDock(side, Dock.Left);
		root.Children.Add(side);
		root.Children.Add(main);
		Content = root;

		// The window is only hidden. The tray's Quit item ends the app with
		// Application.Current.Shutdown.
		Closing += (_, e) => { e.Cancel = true; Hide(); };
		// Each time the window appears, the page last in the body is opened again so that its
		// Shown refreshes it. The body is empty only before the first showing, which falls back to
		// the first page.
		IsVisibleChanged += (_, _) => { if (IsVisible) Open((PageBase?)_body.Content ?? _pages[0]); };
	}

	void Open(PageBase page)
	{
		// Chip values are compared by reference with the page instance.
		foreach (var chip in _nav.Children.OfType<Chip>()) chip.On = chip.Value == page;
		_title.Text = page.Title;
		_body.Content = page;
		page.Shown();
	}

	/// <summary>The full cup, as a picture of <paramref name="size"/> pixels.</summary>
	public static Image Logo(double size)
	{
		// Drawn at twice the size, rounded up; for example, size 30 gives a 60-pixel bitmap shown
		// in 30 units.
		using var bitmap = TrayArt.Bitmap(true, (int)Math.Ceiling(size * 2));
		using var png = new MemoryStream();
		bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
		// The stream is rewound, or the decoder would start reading at its end.
		png.Position = 0;
		// OnLoad reads the whole stream now, so the image does not depend on the MemoryStream
		// disposed when this method returns.
		var source = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
		return new Image { Source = source, Width = size, Height = size };
	}
}
