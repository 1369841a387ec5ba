using FCModHub.Models;

namespace FCModHub.Services;

/// <summary>
/// Computes a deterministic read-only fingerprint for a source tree.
/// </summary>
public interface ISourceSignatureService
{
    /// <summary>
    /// Read-only and deterministic, so the same tree gives the same signature. Unlike CaptureAsync,
    /// it persists nothing.
    /// </summary>
    Task<SourceSignature> ComputeAsync(
        string rootPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirms freshness only when the current source matches the persisted
    /// signature. Historical metadata is always reported as not fresh.
    /// </summary>
    Task<SourceFreshness> CheckFreshnessAsync(
        Profile profile,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Computes the current configured source and persists identity needed for
    /// later version confirmation and source/staging metadata.
    /// </summary>
    Task<SourceSignature> CaptureAsync(
        Profile profile,
        CancellationToken cancellationToken = default);
}
