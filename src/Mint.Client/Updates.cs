namespace Mint.Client;

/// <summary>A release to install, as its signed manifest describes it.</summary>
public sealed record UpdateInfo(string Version, long Size, string Notes, Uri Download, string Sha256);

/// <summary>The answer to an update check.</summary>
public sealed record UpdateCheck(UpdateInfo? Update)
{
    /// <summary>True when there is a newer release to install.</summary>
    public bool UpdateAvailable => Update is not null;

    /// <summary>The newer release's version, if any.</summary>
    public string? LatestVersion => Update?.Version;
}

/// <summary>An update that does not match its signed release; the message is for the user.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>The Mint server could not be reached (no connection, a timeout or a server error).</summary>
public sealed class MintUnreachableException(string message, Exception? inner = null) : Exception(message, inner);
