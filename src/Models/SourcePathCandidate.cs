namespace FCModHub.Models;

/// <summary>
/// A folder suggested as a profile's moved source. Confidence runs from 0 to 1; the counts say how
/// much of the persisted catalogue and signature the folder matched.
/// </summary>
public sealed record SourcePathCandidate(
    string Path,
    double Confidence,
    SourcePathResolutionMethod Method,
    string Evidence,
    int MatchedCatalogueItems,
    int CatalogueItemCount,
    int MatchedFiles,
    int FileCount,
    int VersionDistance,
    string? VersionLabel);
