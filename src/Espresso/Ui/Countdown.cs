using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>The 60-second warning before a sleep, hibernate, shut down or lock, with Cancel.</summary>
public sealed class Countdown : Window
{
	static Countdown? _showing;
	readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
	readonly TextBlock _text = Kit.T("", 15, bold: true);
	readonly Then _then;
	readonly bool _tryOut;
	int _left = 60;

	Countdown(Then then, string why, bool tryOut)
	{
		_then = then;
		_tryOut = tryOut;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		var cancel = Kit.Btn("Cancel", Close, primary: true);
		cancel.Margin = new Thickness(0, 10, 0, 0);
		Kit.Popup(this, Kit.Stack(2, _text, Kit.T(why, 12.5, Kit.Dim), cancel));

		_timer.Tick += (_, _) => Tick();
		// Cancel, Alt+F4 and a newer warning all close it before zero.
		Closed += (_, _) =>
		{
			_timer.Stop();
			if (_showing == this) _showing = null;
			if (_left > 0) Log.Write($"Warning cancelled: the PC will not {Words.Of(_then)}.");
		};
		Say();
	}

	/// <summary>Warns, then runs <paramref name="then"/>, unless the PC is in use or still held; a try-out runs nothing.</summary>
	public static void Start(Then then, string why, bool tryOut = false)
	{
		if (!tryOut)
		{
			var idle = Actions.SinceInput();
			if (!App.Cfg.ActEvenIfInUse && idle < TimeSpan.FromMinutes(App.Cfg.InputMinutes))
			{
				Log.Write($"Skipped {Words.Of(then)}: the keyboard or mouse was used {Words.Span(idle)} ago ({why}).");
				return;
			}
			if (App.Engine.Now.Holding)
			{
				Log.Write($"Skipped {Words.Of(then)}: something else is still keeping the PC awake ({why}).");
				return;
			}
		}
		_showing?.Close();
		Log.Write($"Warning shown: the PC will {Words.Of(then)} in 60 s ({why}).");
		_showing = new Countdown(then, why, tryOut);
		_showing.Show();
		_showing._timer.Start();
		try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
	}

	void Say()
	{
		_text.Text = $"The PC will {Words.Of(_then)} in {_left} s";
		Title = "Espresso: " + _text.Text;
	}

	void Tick()
	{
		if (--_left > 0) { Say(); return; }
		Close();
		if (_tryOut) { Log.Write("The try-out of the warning ended; nothing was done."); return; }
		if (App.Engine.Now.Holding) { Log.Write($"Skipped {Words.Of(_then)}: something is keeping the PC awake again."); return; }
		Actions.Run(_then);
	}
}
