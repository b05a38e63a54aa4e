namespace Mint.Client;

/// <summary>Everything a Mint client needs to know; embedded at compile time.</summary>
public sealed class MintOptions
{
    public required string ServerUrl { get; init; }               // mint.example.com
    /// <summary>
    /// Product goes into the default data directory, the default registry key and the machine id
    /// hash. Changing it orphans existing trial and licence state.
    /// </summary>
    public required string Product { get; init; }
    public required string AppVersion { get; init; }              // "2026.07.03"
    public required DateOnly ReleasedOn { get; init; }            // The same date, without another hand-made format.
    public required string LicencePublicKey { get; init; }        // base64, the licence signing key (mlk_...)
    public required string ReleasePublicKey { get; init; }        // base64, the release signing key (mrk_...)

    /// <summary>Days of the no-licence trial.</summary>
    public int TrialDays { get; init; } = 14;

    /// <summary>Where local state lives. Null means the default.</summary>
    public string? DataDirectory { get; init; }

    /// <summary>The registry key holding the second record of the first run; set a different one per product to keep them apart.</summary>
    public string? TrialRegistryKey { get; init; }

    /// <summary>Update channel this build asks for.</summary>
    public string Channel { get; init; } = "stable";

    /// <summary>True for a free application.</summary>
    public bool IsFreeApp { get; init; }

    /// <summary>An application's own decision. Counting is on by default.</summary>
    public bool InstallCounting { get; init; } = true;

    /// <summary>The handler used for requests. Null means the default.</summary>
    public HttpMessageHandler? HttpHandler { get; init; }

    /// <summary>The source of the current time.</summary>
    public Func<DateTimeOffset>? Clock { get; init; }

    public string? MachineId { get; init; }
    public string? MachineName { get; init; }
}
