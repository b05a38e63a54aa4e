using System.Diagnostics;

namespace Espresso.Core;

/// <summary>The "then" of a timed session or a rule: sleep, hibernate, shut down or lock.</summary>
public static class Actions
{
    public static void Run(Then then)
    {
        Log.Write($"Then: {Words.Of(then)}.");
        switch (then)
        {
            case Then.Sleep: Native.SetSuspendState(false, false, false); break;
            case Then.Hibernate: Native.SetSuspendState(true, false, false); break;
            case Then.Shutdown: Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 0") { CreateNoWindow = true }); break;
            case Then.Lock: Native.LockWorkStation(); break;
        }
    }

    /// <summary>How long ago the keyboard or mouse was last used.</summary>
    public static TimeSpan SinceInput()
    {
        // LASTINPUTINFO is an int and a uint, so 8 bytes. GetLastInputInfo needs the size filled
        // in before the call.
        var info = new Native.LASTINPUTINFO { Size = 8 };
        // Both counts are milliseconds that wrap. Subtracting as uint keeps the gap right across a
        // wrap. If the call fails, the result is zero, which reads as "just used".
        return Native.GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds((uint)Environment.TickCount - info.Time) : TimeSpan.Zero;
    }
}
