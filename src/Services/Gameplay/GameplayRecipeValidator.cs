/*
 * Checks a draft combined gameplay preset against one release and recipe, and collects every
 * problem as an issue instead of stopping at the first. Validate first indexes the release options
 * by id. It then runs the row classification, resolution, required-entry, settings-acknowledgement
 * and release-rule passes in that order, and all of them append to one shared list. Row
 * classification builds a map from row index to identity that the later passes reuse. Only
 * incoming rows with an option id, and verified selected-creator rows with an option id, are
 * passed on to the rule checks, sorted by row index. Issues are Blocked except the external-row
 * warning and rules whose own severity is "warning".
 */
using FCModHub.Models;
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

/// <summary>
/// Pure validator for one release + recipe + loaded preset + resolution. No
/// filesystem, network, or mutable shared state — safe to call from any
/// thread. Each rule is evaluated independently so a failure in one rule
/// never masks an unrelated failure elsewhere, and a partial preset never
/// silently produces a broken combined preset.
/// </summary>
public sealed class GameplayRecipeValidator : IGameplayRecipeValidator
{
    /// <summary>
    /// Issue code for the one warning raised during row classification: an external row that is not
    /// tied to the release's creator and is kept unchanged.
    /// </summary>
    internal const string ExternalRowCode = "external_row";

    public GameplayRecipeValidationResult Validate(GameplayRecipeValidationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Release);
        ArgumentNullException.ThrowIfNull(request.Recipe);
        ArgumentNullException.ThrowIfNull(request.CombinedPreset);
        ArgumentNullException.ThrowIfNull(request.Resolution);
        ArgumentNullException.ThrowIfNull(request.RowIdentities);

        var issues = new List<GameplayValidationIssue>();
        // ToDictionary throws on a repeated OptionId, so the release must list each option id
        // once.
        var options = request.Release.Options.ToDictionary(
            option => option.OptionId, StringComparer.Ordinal);

        // The map keeps every in-range first identity for a row, even one that a later check in
        // classification flagged. Later passes can therefore still see, for example, an incoming
        // row whose option id is unknown.
        var rows = ValidateAndIndexRows(request, options, issues);
        ValidateResolution(request, rows, issues);
        ValidateRequiredEntries(request, rows, issues);
        ValidateSettingsAcknowledgement(request, issues);
        // Selected rows are the incoming rows with an option id plus the verified selected-creator
        // rows with an option id. They are sorted by their position in the preset.
        var selectedRows = rows.Values
            .Where(IsSelectedGameplayRowWithIdentity)
            .OrderBy(identity => identity.RowIndex)
            .ToArray();
        ValidateRules(request, options, selectedRows, issues);

        return new GameplayRecipeValidationResult(issues);
    }

    private static Dictionary<int, GameplayPresetRowIdentity> ValidateAndIndexRows(
        GameplayRecipeValidationRequest request,
        IReadOnlyDictionary<string, GameplayOption> options,
        ICollection<GameplayValidationIssue> issues)
    {
        var rows = new Dictionary<int, GameplayPresetRowIdentity>();
        foreach (var identity in request.RowIdentities)
        {
            // An out-of-range identity does not fill any slot, so the row it meant to cover is
            // also reported as missing in the final loop.
            if (identity.RowIndex < 0 || identity.RowIndex >= request.CombinedPreset.Options.Count)
            {
                issues.Add(Blocked("row_identity_out_of_range", "A recipe row identity points outside the combined preset.", identity.RowIndex));
                continue;
            }
            // The first identity for an index wins. A second identity for the same row is
            // reported, and the first one stays in the map.
            if (!rows.TryAdd(identity.RowIndex, identity))
            {
                issues.Add(Blocked("duplicate_row_identity", "A combined preset row has more than one recipe identity.", identity.RowIndex));
                continue;
            }

            var row = request.CombinedPreset.Options[identity.RowIndex];
            // Separator rows and Separator identities must agree in both directions. A matching
            // separator needs no further checks.
            if (row.Separator)
            {
                if (identity.Kind != GameplayPresetRowKind.Separator)
                {
                    issues.Add(Blocked("separator_identity_mismatch", "A separator cannot carry a gameplay option identity.", identity.RowIndex));
                }
                continue;
            }
            if (identity.Kind == GameplayPresetRowKind.Separator)
            {
                issues.Add(Blocked("separator_identity_mismatch", "A mod row cannot be identified as a separator.", identity.RowIndex));
                continue;
            }

            // An external row is blocked if its modder matches the release creator, ignoring case.
            // It is also blocked if its modder is blank and its name appears among the selected
            // creator's catalogue names. Any other external row only produces a warning.
            if (identity.Kind == GameplayPresetRowKind.External)
            {
                var attributedToRelease = string.Equals(
                    row.Modder, request.Release.Source.ModderName, StringComparison.OrdinalIgnoreCase);
                var likelyCreatorRow = string.IsNullOrWhiteSpace(row.Modder) &&
                                       request.SelectedCreatorCatalogueNames.Contains(row.Name);
                if (attributedToRelease || likelyCreatorRow)
                {
                    issues.Add(Blocked(
                        "selected_creator_identity_required",
                        $"'{row.Name}' belongs to the selected creator but has no verified release identity.",
                        identity.RowIndex));
                    continue;
                }

                issues.Add(new GameplayValidationIssue(
                    ExternalRowCode,
                    GameplayValidationSeverity.Warning,
                    $"'{row.Name}' is not evaluated by this recipe and will be preserved unchanged.",
                    identity.RowIndex));
                continue;
            }

            // For all non-external kinds, a blank modder is accepted. A non-blank modder must
            // equal the release creator, ignoring case.
            if (!string.IsNullOrWhiteSpace(row.Modder) &&
                !string.Equals(row.Modder, request.Release.Source.ModderName, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(Blocked(
                    "option_modder_mismatch",
                    $"'{row.Name}' is attributed to another creator and cannot carry this release identity.",
                    identity.RowIndex));
                continue;
            }

            // A selected-creator row needs both the Verified flag and a non-blank option id, or it
            // is blocked with the same code used for external rows.
            if (identity.Kind == GameplayPresetRowKind.SelectedCreator &&
                (!identity.Verified || string.IsNullOrWhiteSpace(identity.OptionId)))
            {
                issues.Add(Blocked(
                    "selected_creator_identity_required",
                    $"'{row.Name}' belongs to the selected creator but has no verified release identity.",
                    identity.RowIndex));
                continue;
            }

            // Any remaining kind, such as Incoming, still needs a non-blank option id that exists
            // in this release.
            if (string.IsNullOrWhiteSpace(identity.OptionId))
            {
                issues.Add(Blocked("option_identity_required", $"'{row.Name}' has no gameplay option identity.", identity.RowIndex));
                continue;
            }
            if (!options.TryGetValue(identity.OptionId, out var option))
            {
                issues.Add(Blocked("unknown_option_identity", $"'{row.Name}' refers to an option outside this release.", identity.RowIndex));
                continue;
            }
            // This is the last check for the row, so it needs no continue. The row name must match
            // the release's option name exactly, including case.
            if (!string.Equals(row.Name, option.Name, StringComparison.Ordinal))
            {
                issues.Add(Blocked(
                    "option_identity_name_mismatch",
                    $"'{row.Name}' does not match the original name for its verified option identity.",
                    identity.RowIndex));
            }
        }

        // Example: with three rows and identities only for indexes 0 and 5, index 5 is reported
        // out of range, and indexes 1 and 2 are reported missing.
        for (var rowIndex = 0; rowIndex < request.CombinedPreset.Options.Count; rowIndex++)
        {
            if (!rows.ContainsKey(rowIndex))
            {
                issues.Add(Blocked("missing_row_identity", "Every combined preset row must be classified before recipe validation.", rowIndex));
            }
        }
        return rows;
    }

    private static void ValidateResolution(
        GameplayRecipeValidationRequest request,
        IReadOnlyDictionary<int, GameplayPresetRowIdentity> rows,
        ICollection<GameplayValidationIssue> issues)
    {
        // When the resolution belongs to another release or recipe, one issue is raised and the
        // per-entry checks are skipped. ValidateRequiredEntries still runs on its own.
        if (!string.Equals(request.Resolution.ReleaseId, request.Release.ReleaseId, StringComparison.Ordinal) ||
            !string.Equals(request.Resolution.RecipeId, request.Recipe.RecipeId, StringComparison.Ordinal))
        {
            issues.Add(Blocked("resolution_mismatch", "The verified files belong to a different release or recipe."));
            return;
        }

        // Distinct option ids from incoming rows. Blank ids are dropped because classification
        // already flagged them.
        var selectedIncoming = rows.Values
            .Where(identity => identity.Kind == GameplayPresetRowKind.Incoming)
            .Select(identity => identity.OptionId)
            .Where(optionId => !string.IsNullOrWhiteSpace(optionId))
            .ToHashSet(StringComparer.Ordinal);
        // If the resolution lists the same option id more than once, only the first entry is
        // considered.
        var resolvedEntries = request.Resolution.Entries
            .GroupBy(entry => entry.OptionId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        foreach (var optionId in selectedIncoming)
        {
            if (!resolvedEntries.TryGetValue(optionId, out var entry) ||
                !IsVerifiedResolutionEntry(request.Release, request.Recipe, request.Resolution, entry))
            {
                // One issue is raised per option id, placed at a row carrying that id, even when
                // several rows share it.
                var rowIndex = rows.Values.First(identity =>
                    identity.Kind == GameplayPresetRowKind.Incoming &&
                    string.Equals(identity.OptionId, optionId, StringComparison.Ordinal)).RowIndex;
                issues.Add(Blocked("selected_entry_unresolved", "Every selected recipe entry must pass exact file verification.", rowIndex));
            }
        }
    }

    private static void ValidateRequiredEntries(
        GameplayRecipeValidationRequest request,
        IReadOnlyDictionary<int, GameplayPresetRowIdentity> rows,
        ICollection<GameplayValidationIssue> issues)
    {
        // Option ids from incoming rows, with a null id grouped under the empty string. Indexing
        // the lookup with an absent id returns an empty sequence rather than throwing.
        var presentIncoming = rows.Values
            .Where(identity => identity.Kind == GameplayPresetRowKind.Incoming)
            .ToLookup(identity => identity.OptionId ?? string.Empty, StringComparer.Ordinal);
        var resolvedEntries = request.Resolution.Entries
            .GroupBy(entry => entry.OptionId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        foreach (var required in request.Recipe.Entries.Where(entry => entry.Required))
        {
            var present = presentIncoming[required.OptionId].ToArray();
            // Only incoming rows count as present, so a required entry that appears only as a
            // selected-creator row is reported as missing.
            if (present.Length == 0)
            {
                // A missing entry has no row to point at, so the issue carries neither a row index
                // nor a rule id.
                issues.Add(Blocked("required_entry_missing", $"Required recipe entry '{required.OptionId}' is missing from the draft.", ruleId: null));
            }
            else if (!resolvedEntries.TryGetValue(required.OptionId, out var entry) ||
                     !IsVerifiedResolutionEntry(request.Release, request.Recipe, request.Resolution, entry))
            {
                issues.Add(Blocked("required_entry_unresolved", $"Required recipe entry '{required.OptionId}' has not passed exact file verification.", present[0].RowIndex));
            }
        }
    }

    private static void ValidateSettingsAcknowledgement(
        GameplayRecipeValidationRequest request,
        ICollection<GameplayValidationIssue> issues)
    {
        if (!request.SettingsAcknowledged)
        {
            issues.Add(Blocked("settings_not_acknowledged", "Acknowledge the required in-game settings before opening the preset editor."));
        }
    }

    private static void ValidateRules(
        GameplayRecipeValidationRequest request,
        IReadOnlyDictionary<string, GameplayOption> options,
        IReadOnlyList<GameplayPresetRowIdentity> selectedRows,
        ICollection<GameplayValidationIssue> issues)
    {
        // The first value for a key is kept. A different later value is reported and not stored,
        // and an identical repeat is ignored. Example: mode=a, mode=b, mode=a gives one conflict,
        // and mode stays a.
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var setting in request.Recipe.Settings)
        {
            if (settings.TryGetValue(setting.Key, out var existing) &&
                !string.Equals(existing, setting.Value, StringComparison.Ordinal))
            {
                issues.Add(Blocked("recipe_setting_conflict", $"Recipe setting '{setting.Key}' has conflicting values."));
            }
            else
            {
                settings[setting.Key] = setting.Value;
            }
        }

        var hasFoundationCardinalityRule = false;
        foreach (var rule in request.Release.Rules)
        {
            // A rule with null RecipeIds applies to every recipe. Otherwise the current recipe id
            // must be listed exactly.
            if (rule.RecipeIds is not null &&
                !rule.RecipeIds.Contains(request.Recipe.RecipeId, StringComparer.Ordinal))
            {
                continue;
            }
            switch (rule.Kind)
            {
                case "cardinality":
                    // Min and Max are compared as nullable values, so a null bound never sets the
                    // flag. ValidateCardinality still reports such a rule as malformed.
                    hasFoundationCardinalityRule |=
                        rule.Min == 1 && rule.Max == 1 &&
                        SelectorCanChooseFoundation(rule.Selector, options);
                    ValidateCardinality(rule, options, selectedRows, issues);
                    break;
                case "requires":
                    ValidateRequires(rule, options, selectedRows, issues);
                    break;
                case "excludes":
                    ValidateExcludes(rule, selectedRows, issues);
                    break;
                case "ordering":
                    ValidateOrdering(rule, selectedRows, issues);
                    break;
                case "setting":
                    ValidateSetting(rule, options, selectedRows, settings, issues);
                    break;
                // Rule kinds are matched as exact, case-sensitive strings. Any other kind blocks.
                default:
                    issues.Add(Blocked("unsupported_rule", $"Unsupported gameplay rule '{rule.Kind}'.", ruleId: rule.RuleId));
                    break;
            }
        }

        // This fallback runs only when no 1..1 cardinality rule covers a base or preset bundle.
        // Selected rows whose option is a base or preset bundle must then number exactly one, so
        // zero or two such rows both block. Ids not found in the release are not counted.
        if (!hasFoundationCardinalityRule &&
            selectedRows.Count(row =>
                row.OptionId is not null &&
                options.TryGetValue(row.OptionId, out var option) &&
                option.Role is "base" or "preset_bundle") != 1)
        {
            issues.Add(Blocked(
                "exactly_one_base",
                "Use exactly one standalone base or preset bundle. Options cannot be used without it."));
        }
    }

    /// <summary>
    /// A null selector never qualifies. As in Matches, an OptionIds list takes precedence over Role:
    /// it qualifies if at least one listed id is a base or preset_bundle option of this release.
    /// </summary>
    private static bool SelectorCanChooseFoundation(
        GameplaySelector? selector,
        IReadOnlyDictionary<string, GameplayOption> options) =>
        selector?.OptionIds is null
            ? selector?.Role is "base" or "preset_bundle"
            : selector.OptionIds.Any(optionId =>
                options.TryGetValue(optionId, out var option) &&
                option.Role is "base" or "preset_bundle");

    private static void ValidateCardinality(
        GameplayRule rule,
        IReadOnlyDictionary<string, GameplayOption> options,
        IReadOnlyList<GameplayPresetRowIdentity> rows,
        ICollection<GameplayValidationIssue> issues)
    {
        // A missing selector or bound makes the rule malformed and skips the count.
        if (rule.Selector is null || rule.Min is null || rule.Max is null)
        {
            AddMalformedRule(rule, issues);
            return;
        }
        // Bounds are inclusive, and rows are counted rather than distinct ids. Example: Min 1, Max
        // 1 with two rows of the same base option gives a count of 2, which is a violation.
        var count = rows.Count(row => Matches(rule.Selector, row, options));
        if (count < rule.Min.Value || count > rule.Max.Value)
        {
            AddRuleIssue(rule, issues);
        }
    }

    private static void ValidateRequires(
        GameplayRule rule,
        IReadOnlyDictionary<string, GameplayOption> options,
        IReadOnlyList<GameplayPresetRowIdentity> rows,
        ICollection<GameplayValidationIssue> issues)
    {
        if (rule.Subject is null || rule.RequiredOptionIds is null)
        {
            AddMalformedRule(rule, issues);
            return;
        }
        // The rule only applies when at least one selected row matches its subject. Otherwise it
        // is silently satisfied.
        if (!rows.Any(row => Matches(rule.Subject, row, options)))
        {
            return;
        }
        var selected = rows.Select(row => row.OptionId).ToHashSet(StringComparer.Ordinal);
        // Every required id must be among the selected rows' option ids. An empty required list
        // never violates.
        if (rule.RequiredOptionIds.Any(required => !selected.Contains(required)))
        {
            AddRuleIssue(rule, issues);
        }
    }

    private static void ValidateExcludes(
        GameplayRule rule,
        IReadOnlyList<GameplayPresetRowIdentity> rows,
        ICollection<GameplayValidationIssue> issues)
    {
        if (rule.Left is null || rule.Right is null)
        {
            AddMalformedRule(rule, issues);
            return;
        }
        var selected = rows.Select(row => row.OptionId).ToHashSet(StringComparer.Ordinal);
        // A violation needs at least one selected id from each side. An id listed on both sides
        // triggers it alone once selected.
        if (rule.Left.Any(selected.Contains) && rule.Right.Any(selected.Contains))
        {
            AddRuleIssue(rule, issues);
        }
    }

    private static void ValidateOrdering(
        GameplayRule rule,
        IReadOnlyList<GameplayPresetRowIdentity> rows,
        ICollection<GameplayValidationIssue> issues)
    {
        if (rule.Before is null || rule.After is null)
        {
            AddMalformedRule(rule, issues);
            return;
        }
        var before = rule.Before.ToHashSet(StringComparer.Ordinal);
        var after = rule.After.ToHashSet(StringComparer.Ordinal);
        var beforeRows = rows.Where(row => row.OptionId is not null && before.Contains(row.OptionId))
            .Select(row => row.RowIndex).ToArray();
        var afterRows = rows.Where(row => row.OptionId is not null && after.Contains(row.OptionId))
            .Select(row => row.RowIndex).ToArray();
        // Every before row must come before every after row, which is checked as last-before index
        // < first-after index. Example: before rows at 2 and 5 with an after row at 4 gives 5 >=
        // 4, a violation. If either side has no selected rows, nothing is checked.
        if (beforeRows.Length > 0 && afterRows.Length > 0 && beforeRows.Max() >= afterRows.Min())
        {
            AddRuleIssue(rule, issues);
        }
    }

    private static void ValidateSetting(
        GameplayRule rule,
        IReadOnlyDictionary<string, GameplayOption> options,
        IReadOnlyList<GameplayPresetRowIdentity> rows,
        IReadOnlyDictionary<string, string> settings,
        ICollection<GameplayValidationIssue> issues)
    {
        if (rule.Key is null || rule.Value is null)
        {
            AddMalformedRule(rule, issues);
            return;
        }
        // A null subject means the setting rule always applies. A non-null subject must match at
        // least one selected row.
        if (rule.Subject is not null &&
            !rows.Any(row => Matches(rule.Subject, row, options)))
        {
            return;
        }
        // An absent key counts the same as a wrong value. Values are compared exactly, including
        // case.
        if (!settings.TryGetValue(rule.Key, out var value) ||
            !string.Equals(value, rule.Value, StringComparison.Ordinal))
        {
            AddRuleIssue(rule, issues);
        }
    }

    private static bool Matches(
        GameplaySelector selector,
        GameplayPresetRowIdentity  row,
        IReadOnlyDictionary<string, GameplayOption> options)
    {
        // A row without an option id never matches any selector.
        if (row.OptionId is null)
        {
            return false;
        }
        // OptionIds takes precedence over Role. If both are null, the selector matches nothing.
        if (selector.OptionIds is not null)
        {
            return selector.OptionIds.Contains(row.OptionId, StringComparer.Ordinal);
        }
        return selector.Role is not null &&
               options.TryGetValue(row.OptionId, out var option) &&
               string.Equals(option.Role, selector.Role, StringComparison.Ordinal);
    }

    /// <summary>
    /// Verified selected-creator rows are treated as selected for the rule checks, although only
    /// incoming rows go through resolution checks.
    /// </summary>
    private static bool IsSelectedGameplayRowWithIdentity(GameplayPresetRowIdentity identity) =>
        !string.IsNullOrWhiteSpace(identity.OptionId) &&
        (identity.Kind == GameplayPresetRowKind.Incoming ||
         (identity.Kind == GameplayPresetRowKind.SelectedCreator && identity.Verified));

    /// <summary>
    /// Besides the Verified flag and a binding, the option must exist in the release. The binding
    /// must also agree with the release, recipe, option, profile identity, file path, size,
    /// original name and modder. Only the Sha256 comparison ignores case, and the modder must match
    /// exactly, unlike the case-insensitive row attribution check.
    /// </summary>
    internal static bool IsVerifiedResolutionEntry(
        GameplayRelease release,
        GameplayRecipe recipe,
        GameplayRecipeResolution resolution,
        GameplayRecipeEntryResolution entry)
    {
        if (!entry.IsVerified || entry.Binding is not { } binding)
        {
            return false;
        }
        var option = release.Options.FirstOrDefault(candidate =>
            string.Equals(candidate.OptionId, entry.OptionId, StringComparison.Ordinal));
        return option is not null &&
               string.Equals(binding.ReleaseId, release.ReleaseId, StringComparison.Ordinal) &&
               string.Equals(binding.RecipeId, recipe.RecipeId, StringComparison.Ordinal) &&
               string.Equals(binding.OptionId, entry.OptionId, StringComparison.Ordinal) &&
               string.Equals(binding.ProfileIdentity, resolution.ProfileIdentity, StringComparison.Ordinal) &&
               string.Equals(binding.RelativePath, option.File.RelativePath, StringComparison.Ordinal) &&
               string.Equals(binding.Sha256, option.File.Sha256, StringComparison.OrdinalIgnoreCase) &&
               binding.SizeBytes == option.File.SizeBytes &&
               string.Equals(binding.OriginalName, option.Name, StringComparison.Ordinal) &&
               string.Equals(binding.ModderName, release.Source.ModderName, StringComparison.Ordinal);
    }

    private static void AddMalformedRule(GameplayRule rule, ICollection<GameplayValidationIssue> issues) =>
        issues.Add(Blocked("malformed_rule", $"Gameplay rule '{rule.RuleId}' is incomplete.", ruleId: rule.RuleId));

    /// <summary>
    /// Only the exact lowercase "warning" downgrades the issue. Any other severity, including null,
    /// blocks. The issue uses the rule's own message and has no row index.
    /// </summary>
    private static void AddRuleIssue(GameplayRule rule, ICollection<GameplayValidationIssue> issues) =>
        issues.Add(new GameplayValidationIssue(
            "rule_violation",
            string.Equals(rule.Severity, "warning", StringComparison.Ordinal)
                ? GameplayValidationSeverity.Warning
                : GameplayValidationSeverity.Blocked,
            rule.Message,
            RuleId: rule.RuleId));

    /// <summary>
    /// Shared helper used for every Blocked issue in this class. AddRuleIssue and the external-row
    /// warning build their issues directly.
    /// </summary>
    private static GameplayValidationIssue Blocked(
        string code,
        string message,
        int? rowIndex = null,
        string? ruleId = null) =>
        new(code, GameplayValidationSeverity.Blocked, message, rowIndex, ruleId);
}
