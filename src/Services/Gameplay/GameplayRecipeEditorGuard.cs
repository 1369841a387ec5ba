/*
 * Checks an edited preset before the editor saves it. Each row is classified against the loaded
 * release and recipe, and bound rows are re-verified on disk through the resolver. The guard
 * clears stale bindings on the preset's rows in place, so the caller's preset changes as a side
 * effect. It then hands the row identities to the validator. Guard issues come first in the result
 * and keep their severity. Validator issues keep theirs only when the code is a structural
 * metadata failure; all others are lowered to Warning.
 */
using FCModHub.Models;
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

/// <summary>
/// Recomputes editor-save gameplay bindings and demotes validation issues that are not
/// structural metadata failures to warnings.
/// </summary>
public sealed class GameplayRecipeEditorGuard
{
    /// <summary>
    /// Used to re-verify each same-creator bound row against the selected profile's catalogue and
    /// files.
    /// </summary>
    private readonly IGameplayRecipeResolver _resolver;
    private readonly IGameplayRecipeValidator _validator;

    public GameplayRecipeEditorGuard(
        IGameplayRecipeResolver resolver,
        IGameplayRecipeValidator validator)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
    }

    /// <summary>
    /// Returns one identity per preset row, in row order, together with the issues. Separators,
    /// unbound rows and rows from another creator are classified without disk access. Rows bound to
    /// the release's creator are revalidated one at a time, so cost grows with the number of such
    /// rows. The method may set row.RecipeBinding to null on the edited preset.
    /// </summary>
    public async Task<GameplayRecipeEditorGuardResult> ValidateAsync(
        Preset editedPreset,
        GameplayRecipeEditorContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(editedPreset);
        ArgumentNullException.ThrowIfNull(context);
        // A context without a loaded release, recipe or resolution cannot be checked, so the save
        // is blocked by the result rather than by an exception.
        if (context.Release is null || context.Recipe is null || context.LatestResolution is null)
        {
            return new GameplayRecipeEditorGuardResult(
                new GameplayRecipeValidationResult(new[]
                {
                    new GameplayValidationIssue(
                        "editor_context_incomplete",
                        GameplayValidationSeverity.Blocked,
                        "No gameplay release or recipe is loaded for this preset.")
                }),
                Array.Empty<GameplayPresetRowIdentity>());
        }

        // Each row gets exactly one identity, with its index as the row index, including
        // separators.
        var identities = new List<GameplayPresetRowIdentity>(editedPreset.Options.Count);
        var guardIssues = new List<GameplayValidationIssue>();
        // The lookup is keyed by option ID with exact casing. If the recipe has two entries with
        // the same option ID, ToDictionary throws instead of returning a result.
        var recipeEntries = context.Recipe.Entries.ToDictionary(
            entry => entry.OptionId,
            StringComparer.Ordinal);
        // This is the creator the release comes from. Rows and bindings are compared with it
        // ignoring case.
        var selectedModder = context.Release.Source.ModderName;

        for (var rowIndex = 0; rowIndex < editedPreset.Options.Count; rowIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = editedPreset.Options[rowIndex];
            if (row.Separator)
            {
                identities.Add(new GameplayPresetRowIdentity(
                    rowIndex,
                    null,
                    GameplayPresetRowKind.Separator,
                    true,
                    false));
                continue;
            }

            var binding = row.RecipeBinding;
            if (binding is null)
            {
                identities.Add(ClassifyUnboundRow(row, rowIndex, selectedModder, context.SelectedCreatorCatalogueNames));
                continue;
            }

            // A binding stays attached only while the row still has the exact name and modder it
            // was bound with. For example, renaming "Kit" to "kit" drops the binding, and the row
            // is then classified as unbound. A null modder is compared as an empty string.
            if (!string.Equals(row.Name, binding.OriginalName, StringComparison.Ordinal) ||
                !string.Equals(row.Modder ?? string.Empty, binding.ModderName, StringComparison.Ordinal))
            {
                row.RecipeBinding = null;
                identities.Add(ClassifyUnboundRow(row, rowIndex, selectedModder, context.SelectedCreatorCatalogueNames));
                guardIssues.Add(Advisory(
                    "editor_binding_identity_mismatch",
                    $"'{row.Name}' was changed in the editor; its previous exact binding was removed.",
                    rowIndex));
                continue;
            }

            // A binding made for another creator is left untouched and not revalidated. Its row
            // counts as External.
            if (!string.Equals(binding.ModderName, selectedModder, StringComparison.OrdinalIgnoreCase))
            {
                identities.Add(new GameplayPresetRowIdentity(rowIndex, null, GameplayPresetRowKind.External, false, false));
                continue;
            }

            // The on-disk check runs on every same-creator binding, even one that later proves not
            // to belong to this release. This lets the issue below report both cases.
            var current = await _resolver
                .RevalidateBindingAsync(context.SelectedProfile, binding, cancellationToken)
                .ConfigureAwait(false);
            var matchesLoadedRelease = BindingMatchesRelease(binding, context.Release);
            // A file verified on disk still counts only as a SelectedCreator row, not an Incoming
            // recipe row, unless it matches the loaded release, the recipe ID and an entry of this
            // recipe.
            var bindingAllowed = matchesLoadedRelease &&
                                 string.Equals(binding.RecipeId, context.Recipe.RecipeId, StringComparison.Ordinal) &&
                                 recipeEntries.ContainsKey(binding.OptionId);
            // Example: the file is verified and matches the release, but binding.RecipeId names
            // another recipe. The row becomes SelectedCreator with verified true and required
            // false, not Incoming.
            var kind = bindingAllowed
                ? GameplayPresetRowKind.Incoming
                : GameplayPresetRowKind.SelectedCreator;
            // The indexer is reached only after bindingAllowed, which has already checked
            // ContainsKey.
            var requiredForOverlay = bindingAllowed && recipeEntries[binding.OptionId].Required;
            identities.Add(new GameplayPresetRowIdentity(
                rowIndex,
                binding.OptionId,
                kind,
                current.IsVerified && matchesLoadedRelease,
                requiredForOverlay));

            if (!current.IsVerified || !matchesLoadedRelease)
            {
                // A path failure keeps the binding and reports a Blocked issue. Other failed checks
                // drop the binding with a Warning. A verified file from another release keeps its
                // binding with a Warning.
                var invalidRelativePath = current.Status == GameplayRecipeFileStatus.InvalidRelativePath;
                // A binding whose disk check failed for any reason other than the path is removed
                // from the row. A path failure, or a verified file from another release, keeps the
                // binding on the row.
                if (!invalidRelativePath && !current.IsVerified)
                {
                    row.RecipeBinding = null;
                }
                guardIssues.Add(new GameplayValidationIssue(
                    "editor_binding_unverified",
                    invalidRelativePath
                        ? GameplayValidationSeverity.Blocked
                        : GameplayValidationSeverity.Warning,
                    matchesLoadedRelease
                        ? current.Detail ?? $"'{row.Name}' could not be verified again."
                        : $"'{row.Name}' does not belong to this gameplay release.",
                    rowIndex));
            }
        }

        // The validator sees the identities built above, and settings are always marked as
        // acknowledged for an editor save.
        var validation = _validator.Validate(new GameplayRecipeValidationRequest(
            context.Release,
            context.Recipe,
            editedPreset,
            context.LatestResolution,
            identities,
            SettingsAcknowledged: true)
        {
            SelectedCreatorCatalogueNames = context.SelectedCreatorCatalogueNames
        });

        // Only these structural codes keep the validator's severity. guardIssues bypass this step,
        // so the Blocked issue for an invalid path survives.
        var demoted = validation.Issues.Select(issue => IsHardMetadataFailure(issue.Code)
            ? issue
            : issue with { Severity = GameplayValidationSeverity.Warning });
        // Guard issues come first, then the validator's issues in their original order.
        return new GameplayRecipeEditorGuardResult(
            new GameplayRecipeValidationResult(guardIssues.Concat(demoted).ToArray()),
            identities);
    }

    /// <summary>
    /// Builds a Warning-level issue tied to one row.
    /// </summary>
    private static GameplayValidationIssue Advisory(
        string code,
        string message,
        int rowIndex) =>
        new(code, GameplayValidationSeverity.Warning, message, rowIndex);

    /// <summary>
    /// Sorts a row with no binding by its modder. A modder that is set and differs from the
    /// selected one, ignoring case, gives External. A matching modder gives SelectedCreator. A
    /// blank or whitespace modder gives SelectedCreator only if the row name is in the catalogue
    /// name set, and External otherwise. For example, modder null with name "Boots" gives
    /// SelectedCreator only if the set contains "Boots".
    /// </summary>
    private static GameplayPresetRowIdentity ClassifyUnboundRow(
        ModOption row,
        int rowIndex,
        string selectedModder,
        IReadOnlySet<string> selectedCreatorCatalogueNames)
    {
        var selectedCreator = string.Equals(
            row.Modder,
            selectedModder,
            StringComparison.OrdinalIgnoreCase);
        var legacyCreatorAttribution = string.IsNullOrWhiteSpace(row.Modder) &&
                                       selectedCreatorCatalogueNames.Contains(row.Name);
        var kind = !string.IsNullOrWhiteSpace(row.Modder) && !selectedCreator
            ? GameplayPresetRowKind.External
            : selectedCreator || legacyCreatorAttribution
                ? GameplayPresetRowKind.SelectedCreator
                : GameplayPresetRowKind.External;
        return new GameplayPresetRowIdentity(rowIndex, null, kind, false, false);
    }

    /// <summary>
    /// These five codes describe broken row-to-identity metadata. Only they keep their severity
    /// after ValidateAsync lowers the rest.
    /// </summary>
    private static bool IsHardMetadataFailure(string code) =>
        code is "resolution_mismatch" or "row_identity_out_of_range" or "duplicate_row_identity"
            or "separator_identity_mismatch" or "missing_row_identity";

    /// <summary>
    /// Uses the first release option with the binding's option ID. It is true only if every
    /// recorded field equals the release's: release ID, relative path, size, original name and
    /// modder. All of these are compared case-sensitively, except the SHA-256 hex, which ignores
    /// case.
    /// </summary>
    private static bool BindingMatchesRelease(
        RecipeFileBinding binding,
        GameplayRelease release)
    {
        var option = release.Options.FirstOrDefault(candidate =>
            string.Equals(candidate.OptionId, binding.OptionId, StringComparison.Ordinal));
        return option is not null &&
               string.Equals(binding.ReleaseId, release.ReleaseId, StringComparison.Ordinal) &&
               string.Equals(binding.RelativePath, option.File.RelativePath, StringComparison.Ordinal) &&
               string.Equals(binding.Sha256, option.File.Sha256, StringComparison.OrdinalIgnoreCase) &&
               binding.SizeBytes == option.File.SizeBytes &&
               string.Equals(binding.OriginalName, option.Name, StringComparison.Ordinal) &&
               string.Equals(binding.ModderName, release.Source.ModderName, StringComparison.Ordinal);
    }
}
