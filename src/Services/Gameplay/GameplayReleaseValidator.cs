/*
 * Checks a gameplay release given as raw UTF-8 JSON bytes, and either returns the deserialized
 * GameplayRelease or throws GameplayReleaseException with a short code such as invalid_json,
 * invalid_release or draft_not_available. DeserializeAndValidateRelease caps the input size and
 * calls DeserializeStrict, which checks the encoding, the JSON syntax, duplicate keys and unknown
 * members. ValidateRelease then re-reads the raw JSON to enforce rules about whether members are
 * present or null, and checks the typed object section by section. Evidence, options, rules and
 * recipes are checked in that order, so each section's references resolve against identifiers that
 * are already fully collected. ValidateV2 checks families, variants, tuning links and generation
 * batches, and a final gate can refuse releases that are not published.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

internal static class GameplayReleaseValidator
{
    internal const string ReleaseV2SchemaSha256 = "ca65256c15c417d35192dd6bbe3fe6727aa2604e49afd8f8f1588807e6b755a7";
    /// <summary>
    /// Upper bound on the raw input in bytes (4 × 1024 × 1024). It is checked before any decoding
    /// or parsing happens.
    /// </summary>
    internal const int MaxReleaseBytes = 4194304;

    /// <summary>
    /// Directory names that mark an option file as outdated. They are compared case-insensitively
    /// against whole directory segments of an option's relative path, never against the file name
    /// itself.
    /// </summary>
    private static readonly HashSet<string> ArchivedDirectories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "archive",
            "archives",
            "archived",
            "old versions",
            "older versions",
            "previous versions",
            "older options (outdated)",
        };

    /// <summary>
    /// Allowed values for an option's role and for a role selector in rules. The comparison is
    /// ordinal, so "Base" is not accepted.
    /// </summary>
    private static readonly HashSet<string> Roles =
        new(StringComparer.Ordinal)
        {
            "base",
            "block_component",
            "option",
            "preset_bundle",
            "cosmetic",
        };

    /// <summary>
    /// The encoder emits no byte order mark and throws DecoderFallbackException on malformed bytes.
    /// DeserializeStrict relies on that exception to reject input that is not valid UTF-8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// A namespaced ID has two or more slash-separated segments, and each segment is lowercase
    /// alphanumeric runs joined by single '-', '_' or '.'. For example "jo/pace-fix" matches, while
    /// "jo", "jo//x" and "jo/Pace" do not.
    /// </summary>
    private static readonly Regex NamespacedIdPattern = new(
        "^[a-z0-9]+(?:[-_.][a-z0-9]+)*(?:/[a-z0-9]+(?:[-_.][a-z0-9]+)*)+$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Lowercase alphanumeric runs joined by single hyphens, such as "ab-12". This pattern also
    /// serves as the slug syntax for variant and batch IDs.
    /// </summary>
    private static readonly Regex ModderIdPattern = new(
        "^[a-z0-9]+(?:-[a-z0-9]+)*$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Dotted segments that each start with a lowercase letter, such as "match.pace_scale". "1x"
    /// and "a..b" fail.
    /// </summary>
    private static readonly Regex SettingKeyPattern = new(
        "^[a-z][a-z0-9_]*(?:\\.[a-z][a-z0-9_]*)*$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Like the namespaced pattern but needing no slash, so "speed" and "ai/defence.v2" both match.
    /// </summary>
    private static readonly Regex TagPattern = new(
        "^[a-z0-9]+(?:[._/-][a-z0-9]+)*$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Exactly 64 lowercase hex digits. Uppercase digests are rejected.
    /// </summary>
    private static readonly Regex Sha256Pattern = new(
        "^[0-9a-f]{64}$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Windows device names, matched case-insensitively, including COM and LPT names that end in a
    /// superscript digit. ValidateRelativePath applies it to the part of a path segment before its
    /// first dot.
    /// </summary>
    private static readonly Regex ReservedWindowsNamePattern = new(
        "^(?:con|prn|aux|nul|clock\\$|conin\\$|conout\\$|com[1-9¹²³]|lpt[1-9¹²³])$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// One shared, frozen instance, used for every typed deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    /// <summary>
    /// Entry point for tests. It allows drafts unless told otherwise.
    /// </summary>
    internal static GameplayRelease ValidateReleaseForTests(byte[] bytes, bool allowDraftReleases = true) =>
        DeserializeAndValidateRelease(bytes, allowDraftReleases);

    internal static GameplayRelease DeserializeAndValidateRelease(byte[] bytes, bool allowDraftReleases)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The size check comes first, so oversized input is never decoded or parsed.
        if (bytes.Length > MaxReleaseBytes)
            throw Error("input_too_large", "The release exceeds its metadata size limit.");

        var release = DeserializeStrict<GameplayRelease>(bytes, "release");
        // GameplayReleaseException passes through unchanged so its specific code survives. Parser
        // and lookup exceptions raised while walking the data are rewrapped as invalid_release. An
        // example is the KeyNotFoundException from GetProperty when a rule lacks "kind".
        try { ValidateRelease(release, bytes); }
        catch (GameplayReleaseException) { throw; }
        catch (Exception exception) when (
            exception is InvalidOperationException or KeyNotFoundException or FormatException)
        {
            throw Error("invalid_release", "The release does not match its versioned metadata contract.", exception);
        }
        // This gate runs only after full validation. Validation already forces a published release
        // to have approval, so in practice this admits only published releases when drafts are
        // disallowed.
        if (!allowDraftReleases && !IsApprovedForNonDraftBuild(release.Curation))
            throw Error("draft_not_available", "Draft or unapproved gameplay releases are unavailable in this build.");
        return release;
    }

    /// <summary>
    /// DeserializeStrict runs four steps in order: strict UTF-8 decoding, a parse with depth,
    /// comment and comma limits, a recursive duplicate-key scan, and typed deserialization of the
    /// same bytes. A failure in any of these becomes invalid_json with the label in the message.
    /// </summary>
    private static T DeserializeStrict<T>(ReadOnlySpan<byte> bytes, string label)
    {
        try
        {
            // The count itself is discarded. The call exists only to make the strict encoder throw
            // on malformed UTF-8 before any JSON parsing starts.
            _ = StrictUtf8.GetCharCount(bytes);
            // The span is copied to an array because JsonDocument.Parse takes memory rather than a
            // span. The 32-level depth limit also bounds the recursion in CheckJson.
            using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 32,
            });
            CheckJson(document.RootElement);
            // The serializer options reject unknown members and numbers written as strings. A
            // literal JSON null yields null here and is reported as not being an object.
            var value = JsonSerializer.Deserialize<T>(bytes, JsonOptions);
            return value ?? throw Error("invalid_json", "The gameplay " + label + " must be a JSON object.");
        }
        catch (GameplayReleaseException) { throw; }
        catch (Exception exception) when (
            exception is JsonException or DecoderFallbackException or InvalidOperationException or FormatException)
        {
            throw Error("invalid_json", "The gameplay " + label + " does not match its strict JSON contract.", exception);
        }
    }

    /// <summary>
    /// CheckJson walks every object and array at any depth and rejects an object that repeats a
    /// property name. Names are compared ordinally, so "a" and "A" count as different members.
    /// </summary>
    private static void CheckJson(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    if (!names.Add(property.Name)) throw Error("duplicate_json_key", "Duplicate JSON object members are not allowed.");
                    CheckJson(property.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray()) CheckJson(item);
                break;
        }
    }

    /// <summary>
    /// ValidateRelease checks one release in stages. Raw presence and null checks come first, then
    /// source and curation, then evidence, options, rules and recipes in an order that lets each
    /// stage look up what earlier stages collected, and finally the version 2 checks. allIds is
    /// shared by every declared ID, so an ID used for an evidence item cannot be reused for an
    /// option, rule, recipe or family.
    /// </summary>
    private static void ValidateRelease(GameplayRelease release, ReadOnlySpan<byte> rawBytes)
    {
        // The schema version is checked first so that later rules never apply to another layout.
        if (release.SchemaVersion != 2)
            throw Error("unsupported_schema", "This gameplay release schema version is not supported.");
        // Raw checks run on the original JSON because a nullable property deserializes to null
        // whether the member was absent or written as null. Some rules depend on that difference.
        ValidateRawOptionalMembers(rawBytes);
        var source = Require(release.Source, "source");
        ValidateText(source.ModderId, 64, "source.modder_id", true);
        if (!ModderIdPattern.IsMatch(source.ModderId))
            throw Invalid("source.modder_id", "must use the lowercase modder identifier syntax");
        ValidateText(source.ModderName, 160, "source.modder_name", true);
        ValidateText(source.PackageTitle, 512, "source.package_title", true);
        ValidateText(source.Game, 64, "source.game", true);
        ValidateText(source.ModVersion, 64, "source.mod_version", true);
        ValidateText(source.GameBuild, 64, "source.game_build", true);
        var curation = Require(release.Curation, "curation");
        if (curation.Kind is not ("community" or "creator"))
            throw Invalid("curation.kind", "must be community or creator");
        if (curation.Status is not ("draft" or "published"))
            throw Invalid("curation.status", "must be draft or published");
        if (curation.ReviewStatus is not ("source_checked" or "agent_validated" or "human_approved"))
            throw Invalid("curation.review_status", "is not supported");
        ValidateText(curation.Note, 4000, "curation.note", true);
        // A release with review status source_checked can never be published. Publishing also
        // needs distribution approval.
        if (curation.Status == "published" &&
            (curation.ReviewStatus is not ("agent_validated" or "human_approved") ||
             !curation.DistributionApproved))
        {
            throw Invalid("curation", "cannot mark a release published without review and distribution approval");
        }
        // A creator release must be endorsed by its creator. ValidateGeneration forbids that
        // endorsement whenever generation data exists, so a creator release cannot carry
        // generation data.
        if (curation.Kind == "creator" && !curation.CreatorEndorsed)
            throw Invalid("curation.creator_endorsed", "must be true for creator attribution");
        ValidateGeneration(release.Generation, curation);
        ValidateCollection(release.Evidence, 1, 2048, "evidence");
        ValidateCollection(release.Options, 1, 4096, "options");
        ValidateCollection(release.Rules, 1, 4096, "rules");
        ValidateCollection(release.Recipes, 1, 1024, "recipes");
        // If the modder ID is "jo", every declared ID in the release must start with "jo/".
        var prefix = source.ModderId + "/";
        var allIds = new HashSet<string>(StringComparer.Ordinal);
        ValidateDeclaredId(release.ReleaseId, "release_id", prefix, allIds);
        var evidenceIds = new HashSet<string>(StringComparer.Ordinal);
        // This dictionary is keyed case-insensitively. "Docs/A.txt" and "docs/a.txt" count as the
        // same file, and every citation of that file must give the same digest.
        var filesByIdentity = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < release.Evidence.Count; i++)
        {
            var item = Require(release.Evidence[i], $"evidence[{i}]");
            var path = $"evidence[{i}]";
            ValidateDeclaredId(item.EvidenceId, path + ".evidence_id", prefix, allIds);
            // Evidence IDs are added only after ValidateDeclaredId has passed, so the set holds no
            // duplicates.
            evidenceIds.Add(item.EvidenceId);
            if (item.Kind is not ("text" or "pdf" or "image")) throw Invalid(path + ".kind", "must be text, pdf, or image");
            ValidateRelativePath(item.RelativePath, path + ".relative_path");
            ValidateSha256(item.Sha256, path + ".sha256");
            ValidateText(item.Note, 4000, path + ".note", true);
            ValidateEvidenceLocator(item, path);
            if (filesByIdentity.TryGetValue(item.RelativePath, out var priorHash) &&
                !string.Equals(priorHash, item.Sha256, StringComparison.Ordinal))
                throw Invalid(path + ".sha256", "conflicts with another citation of the same file");
            filesByIdentity[item.RelativePath] = item.Sha256;
        }
        var optionIds = new HashSet<string>(StringComparer.Ordinal);
        var optionFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var optionsById = new Dictionary<string, GameplayOption>(StringComparer.Ordinal);
        for (int i = 0; i < release.Options.Count; i++)
        {
            var item = Require(release.Options[i], $"options[{i}]");
            var path = $"options[{i}]";
            ValidateDeclaredId(item.OptionId, path + ".option_id", prefix, allIds);
            optionIds.Add(item.OptionId);
            // Dictionary.Add cannot throw on a repeat here, because ValidateDeclaredId has already
            // rejected any duplicate ID.
            optionsById.Add(item.OptionId, item);
            ValidateText(item.Name, 512, path + ".name", true);
            ValidateText(item.DisplayName, 160, path + ".display_name", true);
            ValidateText(item.Summary, 200, path + ".summary", true, true);
            if (!Roles.Contains(item.Role)) throw Invalid(path + ".role", "is not a supported role");
            var file = Require(item.File, path + ".file");
            ValidateRelativePath(file.RelativePath, path + ".file.relative_path");
            ValidateSha256(file.Sha256, path + ".file.sha256");
            // 9 007 199 254 740 991 is 2^53 − 1, the largest integer a double-precision number
            // holds exactly.
            if (file.SizeBytes is < 1 or > 9_007_199_254_740_991)
                throw Invalid(path + ".file.size_bytes", "must be a positive safe integer");
            var fileParts = file.RelativePath.Split('/');
            // The last path segment must equal the option name plus ".fifamod", compared
            // ordinally. For example "mods/jo/Pace.fifamod" requires the name "Pace".
            if (!string.Equals(fileParts[^1], item.Name + ".fifamod", StringComparison.Ordinal))
                throw Invalid(path + ".name", "must exactly match the original .fifamod filename stem");
            // Only directory segments are checked. "Mods/Archive/Pace.fifamod" is rejected, while
            // a file named "archive.fifamod" is not.
            if (fileParts.SkipLast(1).Any(ArchivedDirectories.Contains))
                throw Invalid(path + ".file.relative_path", "must identify a current, non-archived option");
            // Two options may not point to paths that differ only by letter case.
            if (!optionFiles.Add(file.RelativePath))
                throw Invalid(path + ".file.relative_path", "duplicates another option path under Windows identity");
            // Evidence references are checked against the complete evidence set, because the
            // evidence loop has already finished.
            ValidateReferences(item.EvidenceRefs, evidenceIds, path + ".evidence_refs", "evidence");
        }
        for (int i = 0; i < release.Rules.Count; i++)
        {
            var item = Require(release.Rules[i], $"rules[{i}]");
            var path = $"rules[{i}]";
            ValidateDeclaredId(item.RuleId, path + ".rule_id", prefix, allIds);
            if (item.Severity is not ("blocked" or "warning")) throw Invalid(path + ".severity", "must be blocked or warning");
            if (item.Basis is not ("creator_source" or "resource_analysis" or "agent_synthesis"))
                throw Invalid(path + ".basis", "is not a supported evidence basis");
            // Rules based on resource analysis may only warn. Only creator_source and
            // agent_synthesis rules can block.
            if (item.Basis == "resource_analysis" && item.Severity == "blocked")
                throw Invalid(path, "cannot make a resource-analysis rule blocking");
            ValidateText(item.Message, 2000, path + ".message", true);
            ValidateReferences(item.EvidenceRefs, evidenceIds, path + ".evidence_refs", "evidence");
            // Rule targets are checked against the complete option set collected by the loop
            // above.
            ValidateRule(item, optionIds, path);
        }
        for (int i = 0; i < release.Recipes.Count; i++)
        {
            var item = Require(release.Recipes[i], $"recipes[{i}]");
            var path = $"recipes[{i}]";
            ValidateDeclaredId(item.RecipeId, path + ".recipe_id", prefix, allIds);
            ValidateText(item.Title, 160, path + ".title", true);
            ValidateText(item.Summary, 2000, path + ".summary", true);
            ValidateStringSet(item.Tags, 1, 32, 64, path + ".tags", TagPattern);
            ValidateCollection(item.Entries, 1, 512, path + ".entries");
            ValidateCollection(item.Settings, 1, 64, path + ".settings");
            ValidateReferences(item.EvidenceRefs, evidenceIds, path + ".evidence_refs", "evidence");
            // The list keeps the entry order as written. OrderingViolated compares positions in
            // this list, so reordering entries can change whether a recipe passes.
            var selected = new List<string>(item.Entries.Count);
            foreach (var (entryItem, entryIndex) in item.Entries.Select((entry, index) => (entry, index)))
            {
                var entry = Require(entryItem, $"{path}.entries[{entryIndex}]");
                ValidateText(entry.Reason, 2000, $"{path}.entries[{entryIndex}].reason", true);
                if (!optionIds.Contains(entry.OptionId))
                    throw Invalid($"{path}.entries[{entryIndex}].option_id", "references an unknown option");
                if (!GameplayCollectionExtensions.AddUnique(selected, entry.OptionId))
                    throw Invalid(path + ".entries", "must not select an option more than once");
                // The lookup cannot fail, because the line above has already rejected option IDs
                // that are not known.
                if (optionsById[entry.OptionId].Role == "base" && !entry.Required)
                    throw Invalid($"{path}.entries[{entryIndex}].required", "must be true for a selected base");
            }
            var settings = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (settingItem, settingIndex) in item.Settings.Select((setting, index) => (setting, index)))
            {
                var setting = Require(settingItem, $"{path}.settings[{settingIndex}]");
                ValidateSetting(setting.Key, setting.Value, $"{path}.settings[{settingIndex}]");
                ValidateReferences(setting.EvidenceRefs, evidenceIds, $"{path}.settings[{settingIndex}].evidence_refs", "evidence");
                // Setting keys are unique per recipe. The resulting map is what setting rules read
                // through ValidateRecipeAgainstRules.
                if (!settings.TryAdd(setting.Key, setting.Value))
                    throw Invalid(path + ".settings", "must not declare a setting key more than once");
            }
            // This check needs the complete rule list, which the rules loop above has already
            // validated.
            ValidateRecipeAgainstRules(item, selected, settings, release.Rules, optionsById, path);
        }
        ValidateV2(release, allIds);
    }

    /// <summary>
    /// ValidateV2 applies version 2 structure: families, rule-to-recipe links, release-wide
    /// uniqueness of recipe configurations, variant and tuning data, per-family variant counts,
    /// and, when generation data exists, an exact partition of recipes into batches. Family IDs go
    /// into the same allIds set as every other declared ID.
    /// </summary>
    private static void ValidateV2(GameplayRelease release, HashSet<string> allIds)
    {
        ValidateCollection(release.Families, 1, 256, "families");
        var familyIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var family in release.Families)
        {
            Require(family, "family");
            ValidateDeclaredId(family.FamilyId, "family.family_id", release.Source.ModderId + "/", allIds);
            familyIds.Add(family.FamilyId);
            ValidateText(family.Title, 160, "family.title", true);
            ValidateText(family.Summary, 2000, "family.summary", true);
            ValidateText(family.VariantAxis, 160, "family.variant_axis", true);
        }
        // ToDictionary cannot meet a duplicate key, because every recipe ID has already passed
        // ValidateDeclaredId.
        var recipes = release.Recipes.ToDictionary(r => r.RecipeId, StringComparer.Ordinal);
        var recipeIds = recipes.Keys.ToHashSet(StringComparer.Ordinal);
        // The raw checks already allow recipe_ids only on setting rules. This re-checks that on
        // the typed rules and resolves each listed ID to an existing recipe.
        foreach (var rule in release.Rules.Where(r => r.RecipeIds is not null))
        {
            if (rule.Kind != "setting")
                throw Invalid("rule.recipe_ids", "is only supported on setting rules");
            ValidateReferences(rule.RecipeIds!, recipeIds, "rule.recipe_ids", "recipe");
        }
        var checkedRecipes = new List<GameplayRecipe>();
        foreach (var recipe in release.Recipes)
        {
            // Every recipe is compared with each earlier one, so the cost grows with the square of
            // the recipe count. Two recipes for which HasChanges finds no difference reject the
            // whole release.
            if (checkedRecipes.Any(prior => !GameplayRecipeTuningComparison.HasChanges(prior, recipe)))
                throw Invalid("recipes", "must have distinct executable configurations across the release");
            checkedRecipes.Add(recipe);
            if (!familyIds.Contains(recipe.FamilyId)) throw Invalid("recipe.family_id", "references an unknown family");
            var variant = Require(recipe.Variant, "recipe.variant");
            ValidateSlugV2(variant.VariantId, "variant.variant_id");
            ValidateText(variant.Title, 160, "variant.title", true);
            ValidateText(variant.Difference, 2000, "variant.difference", true);
            if (variant.Position is < 1 or > 1024) throw Invalid("variant.position", "must be between 1 and 1024");
            ValidateTextList(recipe.Strengths, "recipe.strengths");
            ValidateTextList(recipe.Tradeoffs, "recipe.tradeoffs");
            ValidateCollection(recipe.Tuning, 1, 8, "recipe.tuning");
            var targets = new HashSet<string>(StringComparer.Ordinal);
            foreach (var tuning in recipe.Tuning)
            {
                Require(tuning, "tuning");
                if (!targets.Add(tuning.TargetRecipeId))
                    throw Invalid("tuning", "must use distinct targets");
                ValidateText(tuning.When, 512, "tuning.when", true);
                ValidateText(tuning.Advice, 2000, "tuning.advice", true);
                // A tuning target must name another recipe in the same release. A recipe cannot
                // point to itself.
                if (tuning.TargetRecipeId is null ||
                    !recipes.TryGetValue(tuning.TargetRecipeId, out var target) ||
                    target.RecipeId == recipe.RecipeId)
                {
                    throw Invalid("tuning.target_recipe_id", "must reference a different complete recipe");
                }
                if (!GameplayRecipeTuningComparison.HasChanges(recipe, target))
                    throw Invalid("tuning.target_recipe_id", "must change ingredients, ordering, or settings");
            }
        }
        foreach (var familyId in familyIds)
        {
            var members = release.Recipes.Where(r => string.Equals(r.FamilyId, familyId, StringComparison.Ordinal)).ToArray();
            // Each family needs at least three recipes. Their variant IDs and positions must be
            // unique within the family, and every pair must differ according to HasChanges.
            if (members.Length < 3) throw Invalid("family", "must contain at least three variants");
            if (members.Select(r => r.Variant.VariantId).Distinct(StringComparer.Ordinal).Count() != members.Length ||
                members.Select(r => r.Variant.Position).Distinct().Count() != members.Length)
                throw Invalid("family", "must use unique variant IDs and positions");
            for (var i = 0; i < members.Length; i++)
                for (var j = i + 1; j < members.Length; j++)
                    if (!GameplayRecipeTuningComparison.HasChanges(members[i], members[j]))
                        throw Invalid("family", "must contain distinct ingredient or settings configurations");
        }
        if (release.Generation is { } generated)
        {
            var generatedRecipeIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var batch in generated.Batches)
            {
                ValidateCollection(batch.FamilyIds, 1, 256, "batch.family_ids");
                ValidateCollection(batch.RecipeIds, 1, 1024, "batch.recipe_ids");
                ValidateReferences(batch.FamilyIds, familyIds, "batch.family_ids", "family");
                ValidateReferences(batch.RecipeIds, recipeIds, "batch.recipe_ids", "recipe");
                // The family set a batch declares must equal the set of families of its recipes.
                // Because the recipe references are checked on the line above, the recipes[id]
                // lookup always finds its entry.
                if (!batch.FamilyIds.ToHashSet(StringComparer.Ordinal)
                    .SetEquals(batch.RecipeIds.Select(id => recipes[id].FamilyId)))
                    throw Invalid("batch.family_ids", "must match the families of its recipes");
                // A recipe may belong to only one batch. Together with the SetEquals check below,
                // every recipe appears in exactly one batch.
                foreach (var recipeId in batch.RecipeIds)
                    if (!generatedRecipeIds.Add(recipeId)) throw Invalid("batch.recipe_ids", "must not overlap another batch");
            }

            if (!generatedRecipeIds.SetEquals(recipeIds))
                throw Invalid("generation.batches", "must cover every recipe exactly once");
        }
    }

    /// <summary>
    /// A text list holds 1 to 8 entries, and each entry is non-blank text of at most 512
    /// characters.
    /// </summary>
    private static void ValidateTextList(IReadOnlyList<string> values, string path)
    {
        ValidateCollection(values, 1, 8, path);
        foreach (var value in values) ValidateText(value, 512, path, true);
    }

    private static void ValidateSlugV2(string value, string path)
    {
        ValidateText(value, 64, path, true);
        if (!ModderIdPattern.IsMatch(value)) throw Invalid(path, "must use a lowercase slug");
    }

    /// <summary>
    /// ValidateVersionMembers works on the raw JSON root. It requires a families array and a
    /// recipes array, requires each recipe to have non-null family_id, variant, strengths,
    /// tradeoffs and tuning, and requires a generation object to have exactly the nine listed
    /// members. A recipe element that is not an object makes TryGetProperty throw, which the caller
    /// turns into invalid_release.
    /// </summary>
    private static void ValidateVersionMembers(JsonElement root)
    {
        if (!root.TryGetProperty("families", out var families) || families.ValueKind != JsonValueKind.Array)
            throw Invalid("families", "is required");
        if (!root.TryGetProperty("recipes", out var recipes) || recipes.ValueKind != JsonValueKind.Array)
            throw Invalid("recipes", "must be an array");
        foreach (var recipe in recipes.EnumerateArray())
            foreach (var name in new[] { "family_id", "variant", "strengths", "tradeoffs", "tuning" })
                if (!recipe.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
                    throw Invalid("recipe." + name, "is required");
        if (root.TryGetProperty("generation", out var generation) &&
            generation.ValueKind == JsonValueKind.Object)
        {
            var names = (
                "method tool_version input_fingerprint generated_at_utc resource_parser_version "
                    + "resource_graph_sha256 resource_files_analyzed policy_sha256 batches"
            ).Split(' ').ToHashSet(StringComparer.Ordinal);
            // SetEquals rejects a missing member and an extra member alike.
            if (!names.SetEquals(generation.EnumerateObject().Select(property => property.Name)))
                throw Invalid("generation", "does not match the generation contract");
        }
    }

    /// <summary>
    /// ValidateBatchGeneration checks the typed generation record and each batch. Batch IDs must be
    /// unique slugs, and the provider must be one of the listed values. All fingerprints and
    /// digests must be lowercase SHA-256 hex.
    /// </summary>
    private static void ValidateBatchGeneration(GameplayGeneration generation)
    {
        if (generation.Method is not ("agent_batches" or "jev_decisions"))
            throw Invalid("generation.method", "must be agent_batches or jev_decisions");
        ValidateText(generation.ToolVersion, 128, "generation.tool_version", true);
        ValidateSha256(generation.InputFingerprint, "generation.input_fingerprint");
        ValidateSha256(generation.PolicySha256, "generation.policy_sha256");
        ValidateSha256(generation.ResourceGraphSha256, "generation.resource_graph_sha256");
        ValidateText(generation.ResourceParserVersion, 64,
            "generation.resource_parser_version", true);
        // A timestamp equal to its type's default value is treated as missing and rejected.
        if (generation.GeneratedAtUtc == default)
            throw Invalid("generation.generated_at_utc", "must be an RFC 3339 date-time");
        if (generation.ResourceFilesAnalyzed is < 1 or > 100000)
            throw Invalid("generation.resource_files_analyzed", "is outside the supported range");
        ValidateCollection(generation.Batches, 1, 1024, "generation.batches");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var batch in generation.Batches)
        {
            Require(batch, "generation.batch");
            ValidateSlugV2(batch.BatchId, "batch.batch_id");
            if (!names.Add(batch.BatchId)) throw Invalid("batch.batch_id", "must be unique");
            if (batch.Provider is not ("codex_cli" or "kilo_cli" or "typesafe_jev"))
                throw Invalid("batch.provider", "is unsupported");
            ValidateText(batch.Model, 128, "batch.model", true);
            ValidateText(batch.Effort, 64, "batch.effort", true);
            ValidateText(batch.CliVersion, 128, "batch.cli_version", true);
            ValidateSha256(batch.PromptSha256, "batch.prompt_sha256");
            ValidateSha256(batch.ProposalSha256, "batch.proposal_sha256");
            ValidateSha256(batch.InputFingerprint, "batch.input_fingerprint");
            ValidateSha256(batch.ReviewSha256, "batch.review_sha256");
            if (batch.GeneratedAtUtc == default)
                throw Invalid("batch.generated_at_utc", "must be an RFC 3339 date-time");
        }
    }

    /// <summary>
    /// ValidateRawOptionalMembers re-parses bytes that have already passed the strict parse, so
    /// default options are enough. It rejects explicit nulls for generation and for the evidence
    /// locator members, and checks each rule's member names against its kind.
    /// </summary>
    private static void ValidateRawOptionalMembers(ReadOnlySpan<byte> rawBytes)
    {
        using var document = JsonDocument.Parse(rawBytes.ToArray());
        var root = document.RootElement;
        ValidateVersionMembers(root);
        if (root.TryGetProperty("generation", out var generation) &&
            generation.ValueKind == JsonValueKind.Null)
        {
            throw Invalid("generation", "must be an object when present");
        }
        if (!root.TryGetProperty("evidence", out var evidence) || evidence.ValueKind != JsonValueKind.Array)
            throw Invalid("evidence", "must be an array");
        foreach (var item in evidence.EnumerateArray())
            foreach (var name in new[] { "pages", "line_start", "line_end" })
                if (item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Null)
                    throw Invalid("evidence." + name, "must not be null when present");

        if (!root.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Array)
            throw Invalid("rules", "must be an array");
        foreach (var rule in rules.EnumerateArray())
        {
            // A rule without "kind" or with a non-string kind throws here. The exception becomes
            // invalid_release in DeserializeAndValidateRelease.
            var kind = rule.GetProperty("kind").GetString();
            var required = new[] { "rule_id", "kind", "severity", "basis", "message", "evidence_refs" };
            var allowed = kind switch
            {
                "cardinality" => required.Concat(new[] { "selector", "min", "max" }),
                "requires" => required.Concat(new[] { "subject", "required_option_ids" }),
                "excludes" => required.Concat(new[] { "left", "right" }),
                "ordering" => required.Concat(new[] { "before", "after" }),
                "setting" => required.Concat(new[] { "subject", "key", "value" }),
                _ => throw Invalid("rule.kind", "is not supported"),
            };
            var requiredSet = allowed.ToHashSet(StringComparer.Ordinal);
            // For setting rules "subject" is allowed but not required, and "recipe_ids" is allowed
            // only for this kind. For example, an "excludes" rule that carries "selector" or
            // "recipe_ids" is rejected.
            if (kind == "setting") requiredSet.Remove("subject");
            var allowedSet = allowed.ToHashSet(StringComparer.Ordinal);
            if (kind == "setting") allowedSet.Add("recipe_ids");
            var present = rule.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal);
            if (!requiredSet.IsSubsetOf(present)) throw Invalid("rule", "is missing required " + kind + " members");
            foreach (var property in rule.EnumerateObject())
                if (!allowedSet.Contains(property.Name))
                    throw Invalid("rule." + property.Name, "is not allowed for " + kind);
            foreach (var property in rule.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.Null)
                    throw Invalid("rule." + property.Name, "must not be null");
            // Selectors must be written as an object with exactly one non-null member, role or
            // option_ids.
            if (rule.TryGetProperty("selector", out var selector)) ValidateRawSelector(selector, "rule.selector");
            if (rule.TryGetProperty("subject", out var subject)) ValidateRawSelector(subject, "rule.subject");
        }
    }

    private static void ValidateRawSelector(JsonElement selector, string path)
    {
        if (selector.ValueKind != JsonValueKind.Object)
            throw Invalid(path, "must be an object");
        var properties = selector.EnumerateObject().ToArray();
        if (properties.Length != 1 || properties[0].Name is not ("role" or "option_ids"))
            throw Invalid(path, "must contain exactly one role or option_ids member");
        if (properties[0].Value.ValueKind == JsonValueKind.Null)
            throw Invalid(path + "." + properties[0].Name, "must not be null");
    }

    /// <summary>
    /// ValidateEvidenceLocator checks locator fields by evidence kind. Text evidence gives both
    /// line bounds or neither and never pages. PDF evidence may give pages but no lines. Image
    /// evidence gives neither. Pages, when present, are 1 to 512 unique numbers from 1 to 100000.
    /// </summary>
    private static void ValidateEvidenceLocator(GameplayEvidence evidence, string path)
    {
        if (evidence.Pages is not null &&
            (evidence.Pages.Count is < 1 or > 512 ||
             evidence.Pages.Any(page => page is < 1 or > 100000) ||
             evidence.Pages.Distinct().Count() != evidence.Pages.Count))
            throw Invalid(path + ".pages", "must contain unique 1-based page numbers");
        // A null bound does not match the range pattern, so absent bounds pass here and the checks
        // by kind handle them.
        if (evidence.LineStart is < 1 or > 10000000 || evidence.LineEnd is < 1 or > 10000000)
            throw Invalid(path, "line bounds must be positive and bounded");
        if (evidence.Kind == "pdf" && (evidence.LineStart is not null || evidence.LineEnd is not null))
            throw Invalid(path, "PDF evidence cannot use line bounds");
        if (evidence.Kind == "text" && ((evidence.LineStart is null) != (evidence.LineEnd is null) ||
                                        evidence.Pages is not null))
            throw Invalid(path, "text evidence uses either a complete line range or the whole document");
        if (evidence.Kind == "image" && (evidence.Pages is not null || evidence.LineStart is not null ||
                                         evidence.LineEnd is not null))
            throw Invalid(path, "image evidence cannot use page or line bounds");
        if (evidence.LineStart is { } start && evidence.LineEnd is { } end && start > end)
            throw Invalid(path, "line_start must not exceed line_end");
    }

    private static void ValidateGeneration(GameplayGeneration? generation, GameplayCuration curation)
    {
        // An agent-validated release must carry generation data. Any release that carries it must
        // be community curated, not playtested, not creator endorsed, and approved for
        // distribution.
        if (curation.ReviewStatus == "agent_validated" && generation is null)
            throw Invalid("generation", "is required for an agent-validated release");
        if (generation is null) return;
        if (curation.Kind != "community" || curation.Playtested || curation.CreatorEndorsed ||
            !curation.DistributionApproved)
            throw Invalid("curation", "has invalid attestations for an agent-generated release");
        ValidateBatchGeneration(generation);
    }

    /// <summary>
    /// ValidateRule checks the members each rule kind uses against the known option IDs. Only
    /// cardinality rules also check numeric bounds here, and only setting rules check a key and
    /// value.
    /// </summary>
    private static void ValidateRule(GameplayRule rule, HashSet<string> optionIds, string path)
    {
        switch (rule.Kind)
        {
            case "cardinality":
                ValidateSelector(rule.Selector, optionIds, path + ".selector");
                // Both bounds are required and must satisfy 0 ≤ min ≤ max ≤ 4096. For example min
                // 2 with max 1 fails.
                if (rule.Min is null || rule.Max is null || rule.Min < 0 || rule.Max > 4096 || rule.Min > rule.Max)
                    throw Invalid(path, "cardinality bounds must satisfy 0 <= min <= max <= 4096");
                break;
            case "requires":
                ValidateSelector(rule.Subject, optionIds, path + ".subject");
                ValidateReferences(rule.RequiredOptionIds, optionIds, path + ".required_option_ids", "option");
                break;
            case "excludes":
                ValidateReferences(rule.Left, optionIds, path + ".left", "option");
                ValidateReferences(rule.Right, optionIds, path + ".right", "option");
                break;
            case "ordering":
                ValidateReferences(rule.Before, optionIds, path + ".before", "option");
                ValidateReferences(rule.After, optionIds, path + ".after", "option");
                break;
            case "setting":
                if (rule.Subject is not null) ValidateSelector(rule.Subject, optionIds, path + ".subject");
                ValidateSetting(rule.Key, rule.Value, path);
                break;
            default: throw Invalid(path + ".kind", "is not a supported rule kind");
        }
    }

    private static void ValidateSelector(GameplaySelector? selector, HashSet<string> optionIds, string path)
    {
        // Exactly one of role and option_ids must be set. Both null and both set are rejected.
        if (selector is null || (selector.Role is null) == (selector.OptionIds is null))
            throw Invalid(path, "must contain exactly one role or option_ids selector");
        if (selector.Role is not null && !Roles.Contains(selector.Role))
            throw Invalid(path + ".role", "is not a supported role");
        if (selector.OptionIds is not null) ValidateReferences(selector.OptionIds, optionIds, path + ".option_ids", "option");
    }

    /// <summary>
    /// ValidateRecipeAgainstRules evaluates every release rule against one recipe's selected
    /// options and settings. A rule whose recipe_ids list omits the recipe is skipped. A violated
    /// rule throws only when its severity is "blocked", so violated warnings pass silently here.
    /// </summary>
    private static void ValidateRecipeAgainstRules(
        GameplayRecipe recipe,
        IReadOnlyList<string> selected,
        IReadOnlyDictionary<string, string> settings,
        IReadOnlyList<GameplayRule> rules,
        IReadOnlyDictionary<string, GameplayOption> options,
        string path)
    {
        var selectedSet = selected.ToHashSet(StringComparer.Ordinal);
        // A role selector matches the selected options that have that role. An option_ids selector
        // matches the selected options it lists.
        IEnumerable<string> Selected(GameplaySelector selector) =>
            selector.Role is not null
                ? selected.Where(id => options[id].Role == selector.Role)
                : selected.Where(id => selector.OptionIds!.Contains(id, StringComparer.Ordinal));

        foreach (var rule in rules)
        {
            if (rule.RecipeIds is not null && !rule.RecipeIds.Contains(recipe.RecipeId, StringComparer.Ordinal))
                continue;

            // A requires rule is violated when its subject selects something and any required
            // option is missing. An excludes rule is violated when at least one left option and
            // one right option are both selected. A setting rule is violated when it applies (no
            // subject, or its subject selects something) and the recipe lacks the key or gives a
            // different value. For example, min 1 and max 2 on role "option" fail for a recipe
            // that selects three option-role entries.
            var violated = rule.Kind switch
            {
                "cardinality" =>
                    Selected(rule.Selector!).Count() is var count &&
                    ((rule.Min is not null && count < rule.Min) || (rule.Max is not null && count > rule.Max)),
                "requires" =>
                    Selected(rule.Subject!).Any() &&
                    rule.RequiredOptionIds!.Any(required => !selectedSet.Contains(required)),
                "excludes" =>
                    rule.Left!.Any(selectedSet.Contains) && rule.Right!.Any(selectedSet.Contains),
                "ordering" => OrderingViolated(selected, rule.Before!, rule.After!),
                "setting" =>
                    (rule.Subject is null || Selected(rule.Subject).Any()) &&
                    (!settings.TryGetValue(rule.Key!, out var value) ||
                     !string.Equals(value, rule.Value, StringComparison.Ordinal)),
                _ => true,
            };
            if (violated && rule.Severity == "blocked")
                throw Invalid(path, "does not satisfy " + rule.RuleId + ": " + rule.Message);
        }
    }

    /// <summary>
    /// OrderingViolated returns true when the last selected "before" option does not come strictly
    /// earlier than the first selected "after" option. If either group has nothing selected, the
    /// rule does not apply.
    /// </summary>
    private static bool OrderingViolated(
        IReadOnlyList<string> selected,
        IReadOnlyList<string> before,
        IReadOnlyList<string> after)
    {
        var beforeIndexes = selected.Select((id, index) => (id, index))
            .Where(item => before.Contains(item.id, StringComparer.Ordinal))
            .Select(item => item.index)
            .ToArray();
        var afterIndexes = selected.Select((id, index) => (id, index))
            .Where(item => after.Contains(item.id, StringComparer.Ordinal))
            .Select(item => item.index)
            .ToArray();
        // With selected [a, b, c], before [c] and after [a], 2 ≥ 0 gives a violation. With before
        // [a] and after [c], 0 ≥ 2 is false and the order passes.
        return beforeIndexes.Length != 0 && afterIndexes.Length != 0 &&
               beforeIndexes.Max() >= afterIndexes.Min();
    }

    /// <summary>
    /// A declared ID must be 3 to 192 characters, match the namespaced pattern, start with the
    /// modder prefix, and be new to the release-wide set. The set is updated as a side effect.
    /// </summary>
    private static void ValidateDeclaredId(string? value, string path, string prefix, HashSet<string> allIds)
    {
        if (value is null || value.Length is < 3 or > 192 || !NamespacedIdPattern.IsMatch(value))
            throw Invalid(path, "must use the lowercase namespaced identifier syntax");
        if (!value.StartsWith(prefix, StringComparison.Ordinal))
            throw Invalid(path, "must begin with " + prefix);
        if (!allIds.Add(value)) throw Invalid(path, "duplicates another declared ID");
    }

    /// <summary>
    /// A reference list must hold 1 to 4096 entries. Each entry must be a non-null namespaced ID,
    /// unique within the list, and present in the allowed set. The kind word only shapes the error
    /// message.
    /// </summary>
    private static void ValidateReferences(IReadOnlyList<string>? values, HashSet<string> allowed, string path, string kind)
    {
        if (values is null || values.Count is < 1 or > 4096) throw Invalid(path, "must be a nonempty bounded array");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < values.Count; i++)
        {
            var value = values[i];
            if (value is null || !NamespacedIdPattern.IsMatch(value))
                throw Invalid($"{path}[{i}]", "must be a namespaced ID");
            if (!seen.Add(value)) throw Invalid(path, "must contain unique IDs");
            if (!allowed.Contains(value)) throw Invalid($"{path}[{i}]", "references an unknown " + kind);
        }
    }

    private static void ValidateStringSet(
        IReadOnlyList<string> values,
        int min,
        int max,
        int maxText,
        string path,
        Regex pattern)
    {
        // Text length is checked before the pattern, so a long or blank tag reports the text rule
        // first.
        if (values is null || values.Count < min || values.Count > max)
            throw Invalid(path, $"must contain {min}..{max} values");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < values.Count; i++)
        {
            ValidateText(values[i], maxText, $"{path}[{i}]", true);
            if (!pattern.IsMatch(values[i]) || !seen.Add(values[i]))
                throw Invalid(path, "must contain unique values in the supported syntax");
        }
    }

    private static void ValidateSetting(string? key, string? value, string path)
    {
        // The key length counts UTF-16 units. The pattern admits only ASCII, so that equals the
        // character count.
        if (key is null || key.Length > 128 || !SettingKeyPattern.IsMatch(key))
            throw Invalid(path + ".key", "must use the gameplay setting key syntax");
        ValidateText(value, 512, path + ".value", true);
    }

    private static void ValidateSha256(string? value, string path)
    {
        if (value is null || !Sha256Pattern.IsMatch(value))
            throw Invalid(path, "must be a lowercase SHA-256 digest");
    }

    private static void ValidateRelativePath(string? value, string path)
    {
        // The whole value is checked first: it must be non-empty, at most 2048 characters, not
        // rooted, and free of backslashes, colons and empty segments.
        if (string.IsNullOrEmpty(value) || value.Length > 2048 || Path.IsPathRooted(value) ||
            value.Contains('\\') || value.Contains(':') || value.Contains("//", StringComparison.Ordinal))
            throw Invalid(path, "must be a canonical forward-slash relative path");
        foreach (var part in value.Split('/'))
        {
            // Each segment must not be "." or "..", must not end in a dot or space, and must not
            // contain control characters or any of the characters " * < > ? |.
            if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                part.Any(c => c < 32 || c == 127 || c is '"' or '*' or '<' or '>' or '?' or '|'))
                throw Invalid(path, "contains an unsafe Windows path component");
            // Only the part before the first dot, with trailing spaces removed, is tested. So
            // "nul.txt" and "COM1 .log" are both rejected.
            if (ReservedWindowsNamePattern.IsMatch(part.Split('.', 2)[0].TrimEnd(' ')))
                throw Invalid(path, "contains a reserved Windows device name");
        }
    }

    /// <summary>
    /// ValidateText counts Unicode scalar values rather than UTF-16 units, so an emoji counts as
    /// one. It rejects C0 controls other than tab, LF and CR, and all of 127 through 159. In
    /// single-line mode it also rejects line and paragraph separators. A string made only of
    /// whitespace and U+FEFF counts as blank.
    /// </summary>
    private static void ValidateText(string? value, int maxScalars, string path, bool nonblank, bool singleLine = false)
    {
        if (value is null) throw Invalid(path, "must be a string");
        int scalars = 0;
        bool hasText = false;
        foreach (var rune in value.EnumerateRunes())
        {
            scalars++;
            // The count is checked inside the loop, so an over-long string fails as soon as it
            // passes the limit.
            if (scalars > maxScalars) throw Invalid(path, $"must contain at most {maxScalars} Unicode characters");
            int c = rune.Value;
            if (c < 32 && c is not (9 or 10 or 13) || c is >= 127 and <= 159)
                throw Invalid(path, "contains a disallowed control character");
            if (singleLine && c is 10 or 13 or 133 or 8232 or 8233)
                throw Invalid(path, "must be a single line");
            hasText |= !Rune.IsWhiteSpace(rune) && c != 0xFEFF;
        }
        if (nonblank && !hasText) throw Invalid(path, "must not be blank");
    }

    private static void ValidateCollection<T>(IReadOnlyList<T>? values, int min, int max, string path)
    {
        if (values is null || values.Count < min || values.Count > max)
            throw Invalid(path, $"must contain {min}..{max} entries");
    }

    /// <summary>
    /// Require returns its value unchanged, so callers can bind and validate in one step.
    /// </summary>
    private static T Require<T>(T? value, string path) where T : class
    {
        return value ?? throw Invalid(path, "must be an object");
    }

    private static bool IsApprovedForNonDraftBuild(GameplayCuration curation) =>
        curation.Status == "published" &&
        curation.ReviewStatus is "agent_validated" or "human_approved" &&
        curation.DistributionApproved;

    /// <summary>
    /// MakeReadOnly(true) freezes the options and fills in the default reflection-based resolver,
    /// so the shared instance cannot change after first use.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            NumberHandling = JsonNumberHandling.Strict,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 32,
        };
        options.MakeReadOnly(true);
        return options;
    }

    /// <summary>
    /// The message joins path and requirement, for example "options[2].role is not a supported
    /// role."
    /// </summary>
    private static GameplayReleaseException Invalid(string path, string requirement) =>
        Error("invalid_release", path + " " + requirement + ".");

    private static GameplayReleaseException Error(string code, string message, Exception? inner = null) =>
        new(code, message, inner);
}
