/*
 * Loads a gameplay collection catalog and the current release of a chosen collection, preferring
 * locally cached copies, revalidating against the service with ETags, and falling back to stale
 * cached data when the service fails. Every index body must hash to its quoted ETag, and every
 * release must match its catalog entry's size, SHA-256 digest and metadata before it is returned.
 * Catalog loads are serialized by one semaphore and release loads by another; LoadCurrentAsync
 * finishes its catalog load and frees that lock before taking the release lock. A feature-gate
 * generation is captured at entry and rechecked before each return, so a result is never returned
 * once the feature is turned off or re-enabled mid-call.
 */
using System.Security.Cryptography;
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

public sealed class GameplayReleaseProvider : IGameplayReleaseProvider
{
    public const string GameplayIndexSchemaSha256 = "89c50356880af5fbaa13a06726f051d0f03408b425246f09a26f3c8378174652";

    private readonly IGameplayCatalogClient _client;
    private readonly IGameplayReleaseCache _cache;
    private readonly IGameplayBuilderFeatureGate _gate;
    /// <summary>
    /// Last catalog result handed out and the ETag it came with; read and written only while
    /// _catalogLock is held.
    /// </summary>
    private GameplayCatalogLoadResult? _catalogSnapshot;
    private string? _catalogEtag;
    private readonly SemaphoreSlim _catalogLock = new(1, 1);
    private readonly SemaphoreSlim _releaseLock = new(1, 1);

    public GameplayReleaseProvider(
        IGameplayCatalogClient client,
        IGameplayReleaseCache cache,
        IGameplayBuilderFeatureGate gate)
    {
        _client = client;
        _cache = cache;
        _gate = gate;
    }

    public async Task<GameplayCatalogLoadResult> LoadCatalogAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        var generation = RequireEnabled();
        // Linking with the gate's DisabledToken lets either the caller or the gate cancel the lock
        // wait and every awaited call below.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _gate.DisabledToken);
        var token = linked.Token;
        await _catalogLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsureCurrent(generation);
            // An in-memory snapshot wins over disk unless a refresh is forced; the disk index is
            // only read when no snapshot exists or a refresh is requested.
            if (!forceRefresh && _catalogSnapshot is not null)
                return Checked(_catalogSnapshot, generation);

            var cached = await ReadValidatedIndexAsync(token).ConfigureAwait(false);
            if (!forceRefresh && cached is not null)
            {
                SetCatalog(cached.Result, cached.ETag);
                return Checked(cached.Result, generation);
            }

            try
            {
                // The validated disk ETag takes precedence over the snapshot's, so a conditional
                // request is sent whenever either is known; with neither, the argument is null.
                var response = await _client.GetPreferredIndexAsync(
                    cached?.ETag ?? _catalogEtag,
                    token).ConfigureAwait(false);
                GameplayCatalogLoadResult result;
                if (response.NotModified)
                {
                    // On a 304 the earlier copy is reconfirmed, so its stale flag and warning are
                    // cleared, but its Source is kept as it was. A 304 with nothing held locally
                    // cannot be served and is reported as invalid_response.
                    var selected = cached?.Result ?? _catalogSnapshot
                        ?? throw Error("invalid_response", "The service returned 304 without a valid cached index.");
                    result = selected with { IsStale = false, WarningCode = null };
                    SetCatalog(result, response.ETag);
                    return Checked(result, generation);
                }
                else
                {
                    // The body is hashed against its ETag before deserializing, so mismatched
                    // bytes are neither parsed nor written to the cache.
                    VerifyIndexEtag(response.Body, response.ETag);
                    var index = GameplayCatalogContract.Deserialize(response.Body);
                    // A failed cache write does not fail the load; it only sets WarningCode to
                    // cache_write_failed on an otherwise online result.
                    var warning = await TryWriteIndexAsync(response.Body, response.ETag, token).ConfigureAwait(false);
                    result = new GameplayCatalogLoadResult(
                        index,
                        GameplayDataSource.Online,
                        IsStale: false,
                        WarningCode: warning);
                }

                SetCatalog(result, response.ETag);
                return Checked(result, generation);
            }
            catch (GameplayReleaseException exception)
            {
                var fallback = cached?.Result ?? _catalogSnapshot;
                if (fallback is not null)
                {
                    var stale = fallback with
                    {
                        Source = GameplayDataSource.Cache,
                        IsStale = true,
                        WarningCode = exception.Code
                    };
                    SetCatalog(stale, cached?.ETag ?? _catalogEtag);
                    return Checked(stale, generation);
                }

                throw;
            }
        }
        finally
        {
            _catalogLock.Release();
        }
    }

    public async Task<GameplayReleaseLoadResult> LoadCurrentAsync(
        string collectionId,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(collectionId);
        var generation = RequireEnabled();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _gate.DisabledToken);
        var token = linked.Token;
        // The catalog load takes and frees _catalogLock on its own, so the two locks are never
        // held at once here.
        var catalog = await LoadCatalogAsync(forceRefresh, token).ConfigureAwait(false);
        EnsureCurrent(generation);
        // Collection ids compare ordinally. SingleOrDefault throws InvalidOperationException if
        // two entries share the id, and an absent id becomes collection_not_found.
        var descriptor = catalog.Collections.SingleOrDefault(
            collection => string.Equals(
                collection.CollectionId,
                collectionId,
                StringComparison.Ordinal))
            ?? throw Error("collection_not_found", "The selected gameplay collection is unavailable.");

        await _releaseLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The cache is keyed by the descriptor's content digest, so a cached file only counts
            // when it is exactly the release the catalog currently lists.
            var cachedExact = await ReadValidatedReleaseAsync(descriptor, token).ConfigureAwait(false);
            if (!forceRefresh && cachedExact is not null)
            {
                // A valid exact copy is recorded as last-good, and the result inherits the
                // catalog's stale flag and warning so callers see that the listing itself may be
                // old.
                await TryPromoteLastGoodAsync(descriptor, token).ConfigureAwait(false);
                return Checked(
                    new GameplayReleaseLoadResult(
                        descriptor,
                        cachedExact,
                        GameplayDataSource.Cache,
                        catalog.IsStale,
                        catalog.WarningCode),
                    generation);
            }

            try
            {
                var response = await _client.GetReleaseAsync(
                    descriptor.Current.Url,
                    descriptor.Current.ContentSha256,
                    cachedExact is null ? null : Quote(descriptor.Current.ContentSha256),
                    token).ConfigureAwait(false);
                switch (response.NotModified)
                {
                    case false:
                    {
                        var release = ValidateIndexedRelease(response.Body, descriptor);
                        var warning = await TryWriteReleaseAsync(
                            descriptor,
                            response.Body,
                            token).ConfigureAwait(false);
                        // Last-good is advanced only when the bytes were stored, so it never names
                        // a release that cannot later be read back from the cache.
                        if (warning is null)
                            await TryPromoteLastGoodAsync(descriptor, token).ConfigureAwait(false);
                        return Checked(
                            new GameplayReleaseLoadResult(
                                descriptor,
                                release,
                                GameplayDataSource.Online,
                                WarningCode: warning),
                            generation);
                    }
                    default:
                    {
                        var release = cachedExact ?? throw Error(
                            "invalid_response",
                            "The service returned 304 without a valid cached release.");
                        await TryPromoteLastGoodAsync(descriptor, token).ConfigureAwait(false);
                        return Checked(
                            new GameplayReleaseLoadResult(
                                descriptor,
                                release,
                                GameplayDataSource.Cache),
                            generation);
                    }
                }
            }
            catch (GameplayReleaseException exception)
            {
                // A failed refresh first falls back to the exact cached release, then to the
                // last-good record, whose descriptor may name an older release than the catalog
                // now lists; that descriptor is returned with it.
                if (cachedExact is not null)
                {
                    return Checked(
                        new GameplayReleaseLoadResult(
                            descriptor,
                            cachedExact,
                            GameplayDataSource.Cache,
                            IsStale: true,
                            WarningCode: exception.Code),
                        generation);
                }

                var fallback = await TryReadLastGoodReleaseAsync(collectionId, token).ConfigureAwait(false);
                if (fallback is { } last)
                {
                    return Checked(
                        new GameplayReleaseLoadResult(
                            last.Descriptor,
                            last.Release,
                            GameplayDataSource.Cache,
                            IsStale: true,
                            WarningCode: exception.Code),
                        generation);
                }

                throw;
            }
        }
        finally
        {
            _releaseLock.Release();
        }
    }

    private async Task<CachedCatalog?> ReadValidatedIndexAsync(CancellationToken cancellationToken)
    {
        var cached = await _cache.ReadIndexAsync(cancellationToken).ConfigureAwait(false);
        return ValidateCachedIndex(cached);
    }

    /// <summary>
    /// A corrupt or mismatched cached index is treated as absent rather than as an error, so the
    /// caller goes on to fetch from the service.
    /// </summary>
    private static CachedCatalog? ValidateCachedIndex(GameplayCachedIndex? cached)
    {
        if (cached is null)
            return null;
        try
        {
            VerifyIndexEtag(cached.Body, cached.ETag);
            var result = new GameplayCatalogLoadResult(
                GameplayCatalogContract.Deserialize(cached.Body),
                GameplayDataSource.Cache);
            return new(result, cached.ETag);
        }
        catch (GameplayReleaseException)
        {
            return null;
        }
    }

    private async Task<GameplayRelease?> ReadValidatedReleaseAsync(
        GameplayCollection descriptor,
        CancellationToken cancellationToken)
    {
        var bytes = await _cache.ReadReleaseAsync(
            descriptor.Current.ContentSha256,
            cancellationToken).ConfigureAwait(false);
        if (bytes is null)
            return null;
        try
        {
            return ValidateIndexedRelease(bytes, descriptor);
        }
        catch (GameplayReleaseException)
        {
            return null;
        }
    }

    /// <summary>
    /// The last-good descriptor is revalidated in full against its own cached bytes; if those bytes
    /// are gone or no longer match, there is no fallback.
    /// </summary>
    private async Task<(GameplayCollection Descriptor, GameplayRelease Release)?> TryReadLastGoodReleaseAsync(
        string collectionId,
        CancellationToken cancellationToken)
    {
        var descriptor = await _cache.ReadLastGoodAsync(collectionId, cancellationToken).ConfigureAwait(false);
        if (descriptor is null)
            return null;
        var release = await ReadValidatedReleaseAsync(descriptor, cancellationToken).ConfigureAwait(false);
        return release is null ? null : (descriptor, release);
    }

    private async Task<string?> TryWriteIndexAsync(
        byte[] body,
        string etag,
        CancellationToken cancellationToken)
    {
        try
        {
            await _cache.WriteIndexAsync(body, etag, cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (GameplayCacheException)
        {
            return "cache_write_failed";
        }
    }

    private async Task<string?> TryWriteReleaseAsync(
        GameplayCollection descriptor,
        byte[] body,
        CancellationToken cancellationToken)
    {
        try
        {
            await _cache.WriteReleaseAsync(
                descriptor.Current.ContentSha256,
                body,
                cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (GameplayCacheException)
        {
            return "cache_write_failed";
        }
    }

    /// <summary>
    /// Recording last-good is best effort: a cache failure is swallowed and changes neither the
    /// result nor its warning.
    /// </summary>
    private async Task TryPromoteLastGoodAsync(
        GameplayCollection descriptor,
        CancellationToken cancellationToken)
    {
        try
        {
            await _cache.WriteLastGoodAsync(descriptor, cancellationToken).ConfigureAwait(false);
        }
        catch (GameplayCacheException)
        {
        }
    }

    private static GameplayRelease ValidateIndexedRelease(
        byte[] bytes,
        GameplayCollection descriptor)
    {
        // Size is compared before hashing, so a length mismatch skips the digest entirely; both
        // failures report digest_mismatch.
        if (bytes.Length != descriptor.Current.SizeBytes || !DigestMatches(bytes, descriptor.Current.ContentSha256))
            throw Error("digest_mismatch", "The gameplay release content does not match its index.");
        var release = GameplayReleaseValidator.DeserializeAndValidateRelease(bytes, false);
        // Even bytes with a matching digest are rejected unless release id, schema version, modder
        // id and name, game, game build and mod version all equal the catalog entry, compared
        // ordinally.
        if (!string.Equals(release.ReleaseId, descriptor.Current.ReleaseId, StringComparison.Ordinal) ||
            release.SchemaVersion != descriptor.Current.SchemaVersion ||
            !string.Equals(release.Source.ModderId, descriptor.ModderId, StringComparison.Ordinal) ||
            !string.Equals(release.Source.ModderName, descriptor.ModderName, StringComparison.Ordinal) ||
            !string.Equals(release.Source.Game, descriptor.Current.Game, StringComparison.Ordinal) ||
            !string.Equals(release.Source.GameBuild, descriptor.Current.GameBuild, StringComparison.Ordinal) ||
            !string.Equals(release.Source.ModVersion, descriptor.Current.ModVersion, StringComparison.Ordinal))
        {
            throw Error("release_mismatch", "The gameplay release metadata does not match its collection index.");
        }
        return release;
    }

    private void SetCatalog(GameplayCatalogLoadResult result, string? etag)
    {
        _catalogSnapshot = result;
        _catalogEtag = etag;
    }

    private long RequireEnabled()
    {
        // Failing fast with OperationCanceledException lets callers handle a disabled feature the
        // same way as a cancelled request.
        if (!_gate.IsEnabled)
            throw new OperationCanceledException("Gameplay Recipes is turned off.", _gate.DisabledToken);
        // The returned generation is what EnsureCurrent later compares, to detect a disable/enable
        // cycle during the call.
        return _gate.Generation;
    }

    private void EnsureCurrent(long generation)
    {
        if (!_gate.IsEnabled || generation != _gate.Generation)
            throw new OperationCanceledException("Gameplay Recipes was turned off.", _gate.DisabledToken);
    }

    /// <summary>
    /// Wraps every return value so the gate is checked after the last await and just before handing
    /// a result back.
    /// </summary>
    private T Checked<T>(T value, long generation)
    {
        EnsureCurrent(generation);
        return value;
    }

    private static void VerifyIndexEtag(byte[] body, string etag)
    {
        // Hex is lower-cased and quoted, so the ETag must be exactly the quoted lowercase digest;
        // an uppercase-hex ETag for the same bytes fails the ordinal comparison.
        var computed = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        if (!string.Equals(etag, Quote(computed), StringComparison.Ordinal))
            throw Error("digest_mismatch", "The gameplay index ETag does not match its response bytes.");
    }

    private static bool DigestMatches(byte[] bytes, string expected)
    {
        var actual = SHA256.HashData(bytes);
        // FixedTimeEquals returns false when the lengths differ, so an expected digest that
        // decodes to other than 32 bytes never matches.
        return CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(expected));
    }

    /// <summary>
    /// Produces the HTTP entity-tag form, for example abc becomes "abc" with the quotes included.
    /// </summary>
    private static string Quote(string value) => "\"" + value + "\"";

    private static GameplayReleaseException Error(string code, string message)
        => new(code, message, null);

    /// <summary>
    /// Pairs a validated cached catalog with the ETag its body was verified against, for reuse in
    /// the conditional request.
    /// </summary>
    private sealed record CachedCatalog(GameplayCatalogLoadResult Result, string ETag);
}
