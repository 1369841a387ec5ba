namespace FCModHub.Models;

public enum SourcePathResolutionStatus
{
    NotNeeded,
    AutoResolved,
    CandidateConfirmationRequired,
    NotFound
}

/// <summary>
/// The outcome of locating a profile's source folder. ResolvedPath is set only when the folder was
/// found without asking the user.
/// </summary>
public sealed record SourcePathResolutionResult(
    SourcePathResolutionStatus Status,
    string? ResolvedPath,
    double Confidence,
    IReadOnlyList<SourcePathCandidate> Candidates,
    string Reason);
