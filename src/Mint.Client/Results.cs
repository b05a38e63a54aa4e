namespace Mint.Client;

/// <summary>The local, offline answer: where this install stands.</summary>
public sealed record LicenceStatus(LicenceState State, string Message)
{
    /// <summary>True for every state in which the application may run.</summary>
    public bool CanRun => State is LicenceState.Licensed or LicenceState.UnlicensedTrial;

    public LicenceInfo? Licence { get; init; }

    public int TrialDaysLeft { get; init; }

    /// <summary>This machine had a licence file that has been set aside.</summary>
    public bool LicenceFileRejected { get; init; }
}

/// <summary>An outcome together with the status it leads to.</summary>
public sealed record CheckResult(CheckOutcome Outcome, LicenceStatus Status);

/// <summary>Where an install stands with its licence.</summary>
public enum LicenceState
{
    Licensed,
    UnlicensedTrial,
    TrialExpired,
    Blocked,
}

/// <summary>How a licence check with the server ended.</summary>
public enum CheckOutcome
{
    Confirmed,
    Unreachable,
    Refused,
}
