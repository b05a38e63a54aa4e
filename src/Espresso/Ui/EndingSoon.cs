using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Espresso.Core;
using Microsoft.Win32;

namespace Espresso.Ui;

/// <summary>Sits in the corner for the last minute of a manual hold and offers to extend it.
/// It never takes the focus.</summary>
public sealed class EndingSoon : Window
{
    /// <summary>
    /// At most one warning is open at a time: Show closes the one before it first.
    /// </summary>
    static EndingSoon? _showing;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DateTime _until;
    readonly TextBlock _text = Kit.T("", 15, bold: true);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    static extern nint GetWindowLongPtr(nint hwnd, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    EndingSoon(DateTime until)
    {
        _until = until;
        Title = "Espresso: ending soon";

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        foreach (var (label, minutes) in new[] { ("+30 min", 30), ("+1 hour", 60) })
        {
            var add = Kit.Btn(label, () => { App.Engine.Extend(minutes); Close(); });
            add.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(add);
        }
        buttons.Children.Add(Kit.Btn("Let it end", Close, primary: true));

        var text = new StackPanel();
        text.Children.Add(_text);
        text.Children.Add(Kit.T($"After {until:HH:mm} Windows may sleep as usual.", 12.5, Kit.Dim));
        text.Children.Add(buttons);

        Kit.Popup(this, text);

        _timer.Tick += (_, _) => Tick();
        // Only clears _showing if it is still this window, so a window closed late cannot forget a
        // newer one.
        Closed += (_, _) => { _timer.Stop(); if (_showing == this) _showing = null; };
        // Measured once the text has its real size: Content does not resize a window after Show.
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea; // working area: never behind the taskbar
            // 8 pixels in from the right and bottom edges of the work area.
            Left = area.Right - ActualWidth - 8;
            Top = area.Bottom - ActualHeight - 8;
        };
    }

    void Tick()
    {
        // Tick runs once before the window is shown, then every second.
        var left = _until - Clock.Now;
        var snapshot = App.Engine.Now;
        // Ended early, or switched to another hold or a schedule: say nothing.
        if (left.TotalSeconds <= 0 || !snapshot.Manual
            || snapshot.Sources.FirstOrDefault(s => s.Kind == "manual")?.Until != _until)
        {
            Close();
            return;
        }
        _text.Text = "Espresso: " + Words.Span(left) + " left";
    }

    public static void Show(DateTime until)
    {
        _showing?.Close();
        var window = _showing = new EndingSoon(until);
        var handle = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
        // Set before it is ever shown, so that not even one frame can take the keyboard.
        SetWindowLongPtr(handle, Native.GWL_EXSTYLE, GetWindowLongPtr(handle, Native.GWL_EXSTYLE) | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE);
        // Fills in the text and checks that the hold is still the one this window was made for. If
        // it is not, Tick closes the window, and the Closed handler sets _showing to null.
        window.Tick();
        if (_showing != window) return;     // Tick closed it: the hold is no longer the one it was made for

        window.Show();                      // ShowActivated is false: nothing takes the focus
        window._timer.Start();
        // A failure to play the sound is swallowed, so the warning still shows.
        try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
    }

    public static bool Showing => _showing != null;

    /// <summary>The manual hold has ended or changed: nothing is left to warn about.</summary>
    public static void CloseAll() => _showing?.Close();
}
