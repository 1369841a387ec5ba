using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

/// <summary>
/// Small verified cache for signed release receipts. It never treats cached
/// bytes as trusted until the releases client verifies the signed receipt.
/// </summary>
public interface IGameplayReleaseCache
{
    Task<GameplayCachedIndex?> ReadIndexAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the raw index bytes together with the ETag, if any, so a later fetch can be
    /// conditional.
    /// </summary>
    Task WriteIndexAsync(
        byte[] body,
        string? etag,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases are keyed by content SHA-256; null means no cached copy.
    /// </summary>
    Task<byte[]?> ReadReleaseAsync(
        string contentSha256,
        CancellationToken cancellationToken = default);

    Task WriteReleaseAsync(
        string contentSha256,
        byte[] body,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Holds one last-good collection for each collectionId.
    /// </summary>
    Task<GameplayCollection?> ReadLastGoodAsync(
        string collectionId,
        CancellationToken cancellationToken = default);

    Task WriteLastGoodAsync(
        GameplayCollection collection,
        CancellationToken cancellationToken = default);
}
