/*
 * Defines how the gameplay catalog index and release files are fetched. Each call returns raw
 * bytes with an ETag and a not-modified flag for conditional requests.
 */
namespace FCModHub.Services.Gameplay;

public interface IGameplayCatalogClient
{
    Task<GameplayContentResponse>
        GetIndexAsync(
            string? etag = null,
            CancellationToken cancellationToken = default);

    /// <summary>
    /// This default simply delegates to GetIndexAsync; an implementation can supply its own
    /// version.
    /// </summary>
    Task<GameplayContentResponse> GetPreferredIndexAsync(
        string? etag = null,
        CancellationToken cancellationToken = default)
    {
        return GetIndexAsync(etag, cancellationToken);
    }

    Task<GameplayContentResponse>
        GetReleaseAsync(
            string relativeUrl,
            string expectedSha256,
            string? etag = null,
            CancellationToken cancellationToken = default);
}

public sealed record GameplayContentResponse(
    byte[] Body,
    string? ETag,
    bool NotModified);
