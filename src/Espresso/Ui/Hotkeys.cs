using System.Windows.Interop;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>The global toggle shortcut, through a message-only window that receives WM_HOTKEY.</summary>
public sealed class Hotkeys : IDisposable
{
	/// <summary>
	/// A message-only window: it is never shown, yet it can still receive WM_HOTKEY.
	/// </summary>
	readonly HwndSource _window = new(new HwndSourceParameters("Espresso shortcuts") { ParentWindow = -3, WindowStyle = 0 }); // HWND_MESSAGE
	Action? _action;

	/// <summary>The shortcuts Windows refused: another program, or Windows itself, has them.</summary>
	public List<Hotkey> Refused { get; } = [];

	public Hotkeys()
	{
		_window.AddHook((nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
		{
			if (msg == Native.WM_HOTKEY && _action != null) { _action(); handled = true; }
			return 0;
		});
	}

	/// <summary>Registers <paramref name="key"/> for <paramref name="action"/>, in place of the shortcut before.</summary>
	public void Set(Hotkey key, Action action)
	{
		Clear();
		// A key of 0 means no shortcut. Clear has already run, so nothing stays registered.
		if (key.Key == 0) return;
		// Id 1 is the only id used. MOD_NOREPEAT stops a held shortcut from toggling over and
		// over.
		if (Native.RegisterHotKey(_window.Handle, 1, key.Modifiers | Native.MOD_NOREPEAT, key.Key)) _action = action;
		else
		{
			Refused.Add(key);
			Log.Write($"Windows refused the shortcut (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
		}
	}

	void Clear()
	{
		// _action is only set when registration succeeded, so unregistering is only attempted
		// then.
		if (_action != null) Native.UnregisterHotKey(_window.Handle, 1);
		_action = null;
		Refused.Clear();
	}

	public void Dispose()
	{
		Clear();
		_window.Dispose();
	}
}
