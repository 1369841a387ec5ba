using FCModHub.Models;

namespace FCModHub.Services;

/// <summary>
/// Locates a profile's source folder and keeps its persisted identity in step when the folder
/// moves. Migration takes the old path so that the staged-tree identity can move along with the
/// profile.
/// </summary>
public interface ISourcePathResolutionService
{
    Task<SourcePathResolutionResult> ResolveAsync(
        Profile profile,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Scans the configured game source and confirms only exact persisted source
    /// fingerprints. Unmarked folders are scored but never trusted by themselves.
    /// </summary>
    Task<SourcePathResolutionResult> DiscoverVersionMigrationCandidatesAsync(
        Profile profile,
        CancellationToken cancellationToken = default);

    Task EnsureSourceIdentityAsync(Profile profile, CancellationToken cancellationToken = default);

    /// <summary>
    /// Migrates profile and staged-tree identity after a newly selected
    /// directory is confirmed as the same source at a new path.
    /// </summary>
    Task MigrateSourceIdentityAsync(
        Profile profile,
        string oldSourcePath,
        CancellationToken cancellationToken = default);
}
