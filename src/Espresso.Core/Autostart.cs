using Microsoft.Win32;

namespace Espresso.Core;

/// <summary>Starting Espresso when the user signs in: a value under the user's own Run key.</summary>
public static class Autostart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool On()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("Espresso") is string;
    }

    public static void Set(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so one with spaces stays a single argument. "--tray" is passed on
        // every sign-in start.
        if (on) key.SetValue("Espresso", $"\"{Environment.ProcessPath}\" --tray");
        else key.DeleteValue("Espresso", false);
        Log.Write(on ? "Starts when you sign in." : "No longer starts when you sign in.");
    }
}
