using System.Diagnostics;
using System.Net.NetworkInformation;
using Espresso.Core;
using NAudio.CoreAudioApi;

namespace Espresso.Rules;

/// <summary>What the sensors saw in one pass. Only what the rules asked for is filled in.</summary>
public sealed class Reading
{
    public bool Mains { get; set; } = true;
    public bool HasBattery { get; set; }
    public int Battery { get; set; } = 100;
    public double Cpu { get; set; }
    public double DiskMbps { get; set; }
    public double DownMbps { get; set; }
    public double UpMbps { get; set; }
    public bool Sound { get; set; }
    public int Displays { get; set; } = 1;
    public bool SecondScreen => Displays > 1;
    public string FrontProgram { get; set; } = "";
    public bool FrontFullScreen { get; set; }
    /// <summary>File names of the running programs, such as "obs64.exe".</summary>
    public HashSet<string> Running { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Reads the machine for the rules. Counters that need a previous pass keep it here.</summary>
public sealed class Sensors : IDisposable
{
    PerformanceCounter? _cpu, _disk;
    MMDeviceEnumerator? _audio;
    long _down, _up;
    DateTime _netAt;

    public Reading Read(IReadOnlySet<RuleKind> kinds, bool processes)
    {
        var r = new Reading();
        Power(r);
        if (kinds.Contains(RuleKind.Cpu))
            r.Cpu = (_cpu ??= new PerformanceCounter("Processor", "% Processor Time", "_Total")).NextValue();
        if (kinds.Contains(RuleKind.Disk))
            r.DiskMbps = (_disk ??= new PerformanceCounter("PhysicalDisk", "Disk Bytes/sec", "_Total")).NextValue() / 1e6;
        if (kinds.Contains(RuleKind.Network)) Network(r);
        if (kinds.Contains(RuleKind.Sound)) r.Sound = Sound();
        if (kinds.Contains(RuleKind.Display)) r.Displays = Native.GetSystemMetrics(80); // SM_CMONITORS
        if (kinds.Contains(RuleKind.Program)) Front(r);
        if (processes)
            foreach (var p in Process.GetProcesses())
                using (p) r.Running.Add(p.ProcessName + ".exe");
        return r;
    }

    /// <summary>The power line and the battery.</summary>
    public static void Power(Reading r)
    {
        if (!Native.GetSystemPowerStatus(out var s)) return;
        r.Mains = s.ACLineStatus != 0;
        r.HasBattery = s.BatteryFlag != 255 && (s.BatteryFlag & 128) == 0;
        if (s.BatteryLifePercent <= 100) r.Battery = s.BatteryLifePercent;
    }

    void Network(Reading r)
    {
        long down = 0, up = 0;
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var stats = n.GetIPStatistics();
            down += stats.BytesReceived;
            up += stats.BytesSent;
        }
        var now = DateTime.UtcNow;
        var seconds = (now - _netAt).TotalSeconds;
        if (_netAt != default && seconds > 0)
        {
            r.DownMbps = Math.Max(0, down - _down) / seconds / 1e6;
            r.UpMbps = Math.Max(0, up - _up) / seconds / 1e6;
        }
        (_down, _up, _netAt) = (down, up, now);
    }

    /// <summary>Whether the default speakers are playing anything right now.</summary>
    bool Sound()
    {
        try
        {
            using var device = (_audio ??= new MMDeviceEnumerator()).GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.AudioMeterInformation.MasterPeakValue > 0.001f;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return false; // no speakers
        }
    }

    /// <summary>The program in front, and whether its window covers its whole screen.</summary>
    static void Front(Reading r)
    {
        var hwnd = Native.GetForegroundWindow();
        var kind = new System.Text.StringBuilder(16);
        if (hwnd == 0 || Native.GetClassName(hwnd, kind, kind.Capacity) > 0 && kind.ToString() is "Progman" or "WorkerW") return; // the desktop
        Native.GetWindowThreadProcessId(hwnd, out var pid);
        try
        {
            using var p = Process.GetProcessById(pid);
            r.FrontProgram = p.ProcessName + ".exe";
        }
        catch (ArgumentException) { return; } // it has just ended
        var info = new Native.MONITORINFO { Size = System.Runtime.InteropServices.Marshal.SizeOf<Native.MONITORINFO>() };
        if (Native.GetWindowRect(hwnd, out var w) && Native.GetMonitorInfo(Native.MonitorFromWindow(hwnd, 2), ref info)) // MONITOR_DEFAULTTONEAREST
            r.FrontFullScreen = w.Left <= info.Monitor.Left && w.Top <= info.Monitor.Top && w.Right >= info.Monitor.Right && w.Bottom >= info.Monitor.Bottom;
    }

    public void Dispose()
    {
        _cpu?.Dispose();
        _disk?.Dispose();
        _audio?.Dispose();
    }
}
