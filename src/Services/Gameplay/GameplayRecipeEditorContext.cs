using System.Collections.Generic;
using FCModHub.Models;
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

/// <summary>
/// Shared save-time guard result for UI editor surfaces. It contains no
/// presentation state.
/// </summary>
public sealed record GameplayRecipeEditorGuardResult(
    GameplayRecipeValidationResult Validation,
    IReadOnlyList<GameplayPresetRowIdentity> RowIdentities)
{
    /// <summary>
    /// The guard passes exactly when the recipe validation passes.
    /// </summary>
    public bool IsValid => Validation.IsValid;

    /// <summary>
    /// Shows the first blocking issue, or a general message when there is none.
    /// </summary>
    public string ErrorMessage => Validation.BlockingIssues.FirstOrDefault()?.Message
        ?? "The edited preset no longer satisfies this recipe.";
}

/// <summary>
/// The release, recipe, latest resolution, profile and selected creator
/// catalogue names captured for an editing workflow.
/// </summary>
public sealed record GameplayRecipeEditorContext(
    GameplayRelease? Release,
    GameplayRecipe? Recipe,
    GameplayRecipeResolution? LatestResolution,
    Profile SelectedProfile,
    IReadOnlySet<string> SelectedCreatorCatalogueNames);
