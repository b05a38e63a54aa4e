namespace Espresso.Core;

/// <summary>Holds the machine awake through the Windows power manager (PowerCreateRequest).
/// The request is tied to this process and disappears the moment the handle is closed, including when the process dies.
/// At most one request is held at any moment; changing level replaces it.</summary>
public sealed class Power
{
    nint _handle;

    public Level? Level { get; private set; }
    public bool Holding => _handle != 0;

    /// <summary>Starts a hold, or replaces it with one at the level and reason just given.</summary>
    public void Hold(Level level, string reason)
    {
        // Same level and reason means no change, so every tick does not churn handles.
        if (_handle != 0 && Level == level && Reason == reason) return;

        var context = new Native.REASON_CONTEXT { Version = Native.POWER_REQUEST_CONTEXT_VERSION, Flags = Native.POWER_REQUEST_CONTEXT_SIMPLE_STRING, Reason = reason };
        var handle = Native.PowerCreateRequest(ref context);
        // Both zero and INVALID_HANDLE_VALUE are taken as failure. Any existing hold stays in
        // place.
        if (handle == 0 || handle == new nint(-1))
        { Log.Write($"Windows refused the power request (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()})."); return; }

        var ok = Native.PowerSetRequest(handle, Native.PowerRequestSystemRequired);
        // System is always requested. Display adds a second request type on the same handle.
        if (level == Espresso.Core.Level.Display) ok &= Native.PowerSetRequest(handle, Native.PowerRequestDisplayRequired);
        // On failure only the new handle is closed. The previous hold keeps working.
        if (!ok) { Log.Write($"Windows refused to set the power request (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()})."); Native.CloseHandle(handle); return; }

        // The new request is set before the old one closes, so there is no moment when Windows may
        // sleep.
        var old = _handle;
        _handle = handle;
        Level = level;
        Reason = reason;
        if (old != 0) Native.CloseHandle(old);
    }

    public void Release()
    {
        if (_handle == 0) return;
        // Both types are cleared whatever level was held, then the handle is closed.
        Native.PowerClearRequest(_handle, Native.PowerRequestSystemRequired);
        Native.PowerClearRequest(_handle, Native.PowerRequestDisplayRequired);
        Native.CloseHandle(_handle);
        _handle = 0;
        Level = null;
        Reason = "";
    }

    /// <summary>The reason given to Windows with the current request.</summary>
    public string Reason { get; private set; } = "";
}
