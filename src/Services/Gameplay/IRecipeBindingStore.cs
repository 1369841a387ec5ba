using FCModHub.Models;

namespace FCModHub.Services.Gameplay;

/// <summary>
/// Writes the complete recipe sidecar before the unchanged FMM preset artifact.
/// Missing preset fingerprints fail opaquely as stale without deleting bindings.
/// </summary>
public interface IRecipeBindingStore
{
    /// <summary>
    /// Rehydration compares against this fingerprint; when no match is found, loading fails as
    /// stale and the bindings are kept.
    /// </summary>
    string ComputeFingerprint(Preset preset);

    Task RehydrateAsync(
        Preset preset,
        string presetName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Two-phase save: every prepared transaction must end in either CommitSaveAsync or
    /// AbortSaveAsync.
    /// </summary>
    Task<RecipeBindingSaveTransaction> PrepareSaveAsync(
        Preset preset,
        string presetName,
        CancellationToken cancellationToken = default);

    Task CommitSaveAsync(
        RecipeBindingSaveTransaction transaction,
        CancellationToken cancellationToken = default);

    Task AbortSaveAsync(
        RecipeBindingSaveTransaction transaction,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        string presetName,
        CancellationToken cancellationToken = default);

    Task RenameAsync(
        string oldPresetName,
        string newPresetName,
        CancellationToken cancellationToken = default);
}
