using System.ComponentModel;
using System.Diagnostics;

namespace Espresso.Core;

/// <summary>One entry of Windows' list of what is preventing sleep. Ours: Espresso's own request.</summary>
public sealed record Blocker(string Kind, string Who, string Reason, bool Ours);

/// <summary>Asks Windows what else is keeping the PC awake (powercfg /requests, which only an administrator may run).</summary>
public static class Requests
{
    /// <summary>The list, or null and a sentence that says why there is none.</summary>
    public static async Task<(List<Blocker>? Blockers, string Error)> Ask()
    {
        // The process id in the name keeps two running copies from sharing one file.
        var file = Path.Combine(Path.GetTempPath(), $"espresso-requests-{Environment.ProcessId}.txt");
        try
        {
            // The runas verb needs shell execute, which cannot redirect output, so cmd writes to a
            // file. Code page 65001 makes the file UTF-8, which ReadAllTextAsync reads by default.
            using var p = Process.Start(new ProcessStartInfo("cmd.exe", $"/c chcp 65001 >nul & powercfg /requests > \"{file}\" 2>&1")
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            })!;
            await p.WaitForExitAsync();
            var text = await File.ReadAllTextAsync(file);
            // cmd's exit code is that of powercfg, the last command it ran.
            return p.ExitCode == 0 ? (Read(text), "") : (null, "Windows could not give the list: " + text.Trim());
        }
        catch (Win32Exception)
        {
            // This is thrown when the elevation prompt is declined.
            return (null, "Windows did not give permission, so the list could not be read. Nothing was changed.");
        }
        catch (IOException x)
        {
            return (null, "The list could not be read: " + x.Message);
        }
        finally
        {
            // File.Delete does not throw when the file was never written.
            File.Delete(file);
        }
    }

    /// <summary>Reads powercfg's answer: a heading per kind ("DISPLAY:"), then "[PROCESS] who" with the reason on the lines under it, or "None.".</summary>
    public static List<Blocker> Read(string text)
    {
        var list = new List<Blocker>();
        var kind = "";
        foreach (var raw in text.Split('\n'))
        {
            // Trim also removes the \r of Windows line ends.
            var line = raw.Trim();
            if (line == "" || line == "None.") continue;
            // A heading is one word ending in a colon, such as "DISPLAY:".
            if (line.EndsWith(':') && !line.Contains(' '))
                kind = line[..^1] switch
                {
                    "DISPLAY" => "Keeps the screen on",
                    "SYSTEM" => "Keeps the PC awake",
                    "AWAYMODE" => "Away mode",
                    "EXECUTION" => "Keeps a program running",
                    var other => other[..1] + other[1..].ToLowerInvariant(),
                };
            else if (line.StartsWith('['))
                list.Add(new Blocker(kind, line[(line.IndexOf(']') + 1)..].Trim(), "", false));
            else if (list.Count > 0)
            {
                var last = list[^1];
                var reason = (last.Reason + " " + line).Trim();
                // Reason lines join onto the entry above. Ours is set when the joined text starts
                // with the "Espresso:" prefix that Engine gives Power.Hold.
                list[^1] = last with { Reason = reason, Ours = reason.StartsWith("Espresso:") };
            }
        }
        return list;
    }
}
