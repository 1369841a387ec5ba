/*
 * Immutable outcome of the gameplay recipe builder: a draft preset for a profile, optional release
 * and recipe ids, and recipe file bindings keyed by row index.
 */
using FCModHub.Models;
using FCModHub.Services.Gameplay;

namespace FCModHub.ViewModels.Experimental;

public sealed record GameplayRecipeBuilderResult(
    Preset Draft,
    string? ReleaseId,
    string? RecipeId,
    Profile Profile,
    IReadOnlyList<GameplayPresetRowIdentity> RowIdentities,
    IReadOnlyDictionary<int, RecipeFileBinding> BindingsByRowIndex,
    bool UsesExistingPreset,
    GameplayRecipeEditorContext? EditorContext);
