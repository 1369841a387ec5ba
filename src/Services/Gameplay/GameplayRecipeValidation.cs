/*
 * Defines the data passed into and returned from gameplay recipe validation: a request bundling
 * the release, recipe, combined preset, resolution and per-row identities, and a result holding
 * issues. The result recomputes validity, blocking issues, warnings and external row indexes from
 * its issue list on every access.
 */
using FCModHub.Models;
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

public sealed record GameplayValidationIssue(
    string Code,
    GameplayValidationSeverity Severity,
    string Message,
    int? RowIndex = null,
    string? RuleId = null);

public sealed record GameplayPresetRowIdentity(
    int RowIndex,
    string OptionId,
    GameplayPresetRowKind Kind,
    bool Verified,
    bool Required = false);

public sealed record GameplayRecipeValidationRequest(
    GameplayRelease Release,
    GameplayRecipe Recipe,
    Preset CombinedPreset,
    GameplayRecipeResolution Resolution,
    IReadOnlyList<GameplayPresetRowIdentity> RowIdentities,
    bool SettingsAcknowledged)
{
    public IReadOnlySet<string> SelectedCreatorCatalogueNames { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

public sealed record GameplayRecipeValidationResult(
    IReadOnlyList<GameplayValidationIssue> Issues)
{
    /// <summary>
    /// An empty issue list counts as valid, and warnings never make a result invalid.
    /// </summary>
    public bool IsValid => Issues.All(issue => issue.Severity != GameplayValidationSeverity.Blocked);
    public IReadOnlyList<GameplayValidationIssue> BlockingIssues =>
        Issues.Where(issue => issue.Severity == GameplayValidationSeverity.Blocked).ToArray();
    public IReadOnlyList<GameplayValidationIssue> Warnings =>
        Issues.Where(issue => issue.Severity == GameplayValidationSeverity.Warning).ToArray();
    /// <summary>
    /// Only "external_row" issues with a row index are used, deduplicated and sorted ascending; for
    /// example, rows 5, 2, 5 give [2, 5].
    /// </summary>
    public IReadOnlyList<int> ExternalRowIndexes => Issues
        .Where(issue => issue.Code == "external_row" && issue.RowIndex is not null)
        .Select(issue => issue.RowIndex!.Value)
        .Distinct()
        .OrderBy(index => index)
        .ToArray();
}
