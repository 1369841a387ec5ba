using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

/// <summary>
/// Loads and verifies Creator-signed catalogue and release receipts.
/// It never resolves a recipe to a Profile contribution or mutates presets.
/// </summary>
public interface IGameplayReleaseProvider
{
    /// <summary>
    /// forceRefresh defaults to false, so cached receipts may be used unless the caller asks
    /// otherwise.
    /// </summary>
    Task<GameplayCatalogLoadResult> LoadCatalogAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default);

    Task<GameplayReleaseLoadResult> LoadCurrentAsync(
        string collectionId,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default);
}
