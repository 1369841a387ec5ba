/*
 * Defines the input and output records for building a recipe draft preset: the request carries the
 * release, recipe and resolution plus optional placement and selection settings with defaults, and
 * the result returns the draft, its validation, row identities, per-row file bindings and the
 * inserted row range.
 */
using FCModHub.Models;
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

public sealed record GameplayRecipeDraftRequest(
    GameplayRelease Release,
    GameplayRecipe Recipe,
    GameplayRecipeResolution Resolution)
{
    public Preset? DestinationPreset { get; init; }

    public GameplayRecipeInsertionPoint InsertionPoint { get; init; } = GameplayRecipeInsertionPoint.End;

    public string NewPresetTargetFmmProfile { get; init; } = string.Empty;

    public IReadOnlyCollection<string> SelectedOptionalOptionIds { get; init; } = [];

    public IReadOnlyList<GameplayPresetRowIdentity> ExistingRowIdentities { get; init; } = [];

    /// <summary>
    /// Matching ignores case, so catalogue names differing only in letter case count as the same
    /// selection.
    /// </summary>
    public IReadOnlySet<string> SelectedCreatorCatalogueNames { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public bool SettingsAcknowledged { get; init; }
}

public sealed record GameplayRecipeDraftResult(
    Preset Draft,
    GameplayRecipeValidationResult Validation,
    IReadOnlyList<GameplayPresetRowIdentity> RowIdentities,
    IReadOnlyDictionary<int, RecipeFileBinding> BindingsByRowIndex,
    int InsertedStartIndex,
    int InsertedCount,
    int RemovedCount = 0)
{
    /// <summary>
    /// Opening the editor depends only on whether validation passed.
    /// </summary>
    public bool CanOpenEditor => this.Validation.IsValid;
}
