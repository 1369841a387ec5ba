/*
 * Builds an editable preset draft from a recipe without changing the caller's release, recipe,
 * resolution or destination preset. Build first checks that every selected optional ID and every
 * injected entry exists. It then copies the destination or starts an empty preset, and in swap
 * mode removes the creator's rows. Next it inserts one plain row per injected entry and remaps any
 * supplied row identities to their new positions. Last it attaches bindings for verified
 * resolution entries and hands the whole draft to the validator. The identity remap must run after
 * insertion, because it reads rows at their shifted indices.
 */
using FCModHub.Models;
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

/// <summary>
/// Builds a new in-memory preset draft. The source release, recipe, resolution,
/// and destination preset are read-only inputs.
/// </summary>
public sealed class GameplayRecipeDraftService : IGameplayRecipeDraftService
{
    /// <summary>
    /// Runs once at the end of Build on the finished draft; the per-entry check for verified
    /// resolutions uses the static validator method instead.
    /// </summary>
    private readonly IGameplayRecipeValidator _validator;

    public GameplayRecipeDraftService(IGameplayRecipeValidator validator)
    {
        _validator = validator;
    }

    /// <summary>
    /// The result carries the draft, its validation, sorted row identities, bindings keyed by final
    /// row index, where insertion began, how many rows were inserted and how many were removed.
    /// </summary>
    public GameplayRecipeDraftResult Build(GameplayRecipeDraftRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Release);
        ArgumentNullException.ThrowIfNull(request.Recipe);
        ArgumentNullException.ThrowIfNull(request.Resolution);

        // A null selection means no optional entries; matching is ordinal, so IDs differing only
        // in case count as different.
        var selectedOptionalIds = new HashSet<string>(
            request.SelectedOptionalOptionIds
                ?? Array.Empty<string>(),
            StringComparer.Ordinal);
        var optionalRecipeIds = request.Recipe.Entries
            .Where(entry => !entry.Required)
            .Select(entry => entry.OptionId)
            .ToHashSet(StringComparer.Ordinal);
        // Any selected ID that no optional recipe entry has is rejected, including an ID that only
        // a required entry uses.
        if (selectedOptionalIds.Any(optionId => !optionalRecipeIds.Contains(optionId)))
        {
            throw new ArgumentException(
                "Only optional entries from the selected recipe may be toggled.",
                nameof(request));
        }

        // Recipe order is kept, so inserted rows appear in the same order as the recipe entries.
        var entriesToInject = request.Recipe.Entries
            .Where(entry => entry.Required
                || selectedOptionalIds.Contains(entry.OptionId))
            .ToArray();
        // Release option IDs must be unique, because ToDictionary throws on a duplicate key.
        var optionsById = request.Release.Options.ToDictionary(
            option => option.OptionId, StringComparer.Ordinal);
        // Checked before any draft exists, so a bad request fails without producing a partial
        // preset.
        foreach (var entry in entriesToInject)
        {
            if (!optionsById.ContainsKey(entry.OptionId))
            {
                throw new ArgumentException(
                    $"Recipe entry '{entry.OptionId}' is not in the release.",
                    nameof(request));
            }
        }

        // Either branch yields a preset that shares no row objects with the caller's destination.
        var draft = request.DestinationPreset is null
            ? CreateNewPreset(request)
            : DeepCopy(request.DestinationPreset);

        // Only swap mode removes rows; the indices come back in ascending order.
        var removedRowIndices = request.InsertionPoint.Kind
            != GameplayRecipeInsertionKind.SwapSelectedCreator
            ? Array.Empty<int>()
            : SelectedCreatorRowIndices(
                draft,
                request.Release.Source.ModderName,
                request.SelectedCreatorCatalogueNames);

        // Captured before removal because BuildExistingIdentities walks the original row
        // numbering.
        var existingCount = draft.Options.Count;
        // In swap mode the new rows take the place of the first removed row, e.g. removing rows 2
        // and 5 inserts at 2. If swap mode matched nothing, it appends at the end.
        var insertionIndex = removedRowIndices.Count > 0
            ? removedRowIndices[0]
            : ResolveInsertionIndex(
                request.InsertionPoint, existingCount);
        // Removing from the highest index down keeps the lower indices valid; removing 2 first
        // would move original row 5 to 4.
        for (var index = removedRowIndices.Count - 1;
            index >= 0;
            index--)
        {
            draft.Options.RemoveAt(removedRowIndices[index]);
        }

        var insertedRows = entriesToInject.Select(entry =>
        {
            var option = optionsById[entry.OptionId];
            // New rows carry only the option name and the release's modder, with no binding; a
            // binding is attached below only when the resolution is verified.
            return new ModOption
            {
                Name = option.Name,
                Comment = string.Empty,
                Separator = false,
                Tag = string.Empty,
                Modder = request.Release.Source.ModderName,
                Category = string.Empty,
                Status = ModStatus.Unknown,
                SourcePath = string.Empty,
                StatusDetail = string.Empty
            };
        }).ToArray();

        draft.Options.InsertRange(insertionIndex, insertedRows);

        // Must follow InsertRange, since it looks up each surviving row at its post-insertion
        // index.
        var identities = BuildExistingIdentities(
            request,
            draft,
            existingCount,
            insertionIndex,
            insertedRows.Length,
            removedRowIndices);
        // Starts from bindings already on surviving rows; verified incoming rows are added to it
        // below.
        var bindingsByRow = draft.Options
            .Select((option, rowIndex) => new { option, rowIndex })
            .Where(pair => pair.option.RecipeBinding is not null)
            .ToDictionary(
                pair => pair.rowIndex,
                pair => pair.option.RecipeBinding!);

        // When the resolution lists an option more than once, only the first entry is used.
        var resolutionByOption = request.Resolution.Entries
            .GroupBy(entry => entry.OptionId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(),
                StringComparer.Ordinal);
        for (var index = 0; index < entriesToInject.Length; index++)
        {
            var entry = entriesToInject[index];
            // Incoming rows are contiguous, starting at the insertion index.
            var rowIndex = insertionIndex + index;
            resolutionByOption.TryGetValue(entry.OptionId, out var entryResolution);
            var binding = entryResolution?.Binding;
            // An entry missing from the resolution, or not verified, still gets an Incoming
            // identity but no binding.
            var isVerified = entryResolution is not null
                && GameplayRecipeValidator.IsVerifiedResolutionEntry(
                    request.Release, request.Recipe, request.Resolution,
                    entryResolution);
            identities.Add(new GameplayPresetRowIdentity(
                rowIndex, entry.OptionId,
                GameplayPresetRowKind.Incoming, isVerified, entry.Required));
            if (isVerified)
            {
                bindingsByRow[rowIndex] = binding!;
                // The row receives a record copy of the binding, while the map holds the
                // resolution's own instance.
                draft.Options[rowIndex].RecipeBinding = binding! with { };
            }
        }

        // Identities are collected as remapped existing rows followed by incoming rows; sorting
        // restores row order for the validator and result.
        var orderedIdentities = identities.OrderBy(identity => identity.RowIndex).ToArray();
        var validation = _validator.Validate(new GameplayRecipeValidationRequest(
            request.Release,
            request.Recipe,
            draft,
            request.Resolution,
            orderedIdentities,
            request.SettingsAcknowledged)
        {
            SelectedCreatorCatalogueNames = request.SelectedCreatorCatalogueNames
        });

        return new GameplayRecipeDraftResult(
            draft,
            validation,
            orderedIdentities,
            bindingsByRow,
            insertionIndex,
            insertedRows.Length,
            removedRowIndices.Count);
    }

    /// <summary>
    /// Returns ascending indices of non-separator rows that belong to the given creator. A row
    /// matches by its binding's modder name, its own Modder, or a blank Modder whose name appears
    /// in the catalogue names, each compared ignoring case.
    /// </summary>
    internal static IReadOnlyList<int> SelectedCreatorRowIndices(
        Preset preset,
        string? modderName,
        IEnumerable<string>? selectedCreatorCatalogueNames)
    {
        // Catalogue names compare ignoring case, unlike the ordinal option IDs in Build.
        var catalogueNames = new HashSet<string>(
            selectedCreatorCatalogueNames
                ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        var rows = new List<int>();
        for (var index = 0; index < preset.Options.Count; index++)
        {
            var row = preset.Options[index];
            if (row.Separator)
            {
                continue;
            }

            var binding = row.RecipeBinding;
            if ((binding is not null
                    && string.Equals(binding.ModderName, modderName,
                        StringComparison.OrdinalIgnoreCase))
                || IsSelectedCreatorRow(row, modderName, catalogueNames))
            {
                rows.Add(index);
            }
        }

        return rows;
    }

    private static bool IsSelectedCreatorRow(
        ModOption row, string? modderName, HashSet<string> catalogueNames)
    {
        if (string.Equals(row.Modder, modderName,
            StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The catalogue-name fallback applies only when the row has no modder of its own.
        return string.IsNullOrWhiteSpace(row.Modder)
            && catalogueNames.Contains(row.Name);
    }

    /// <summary>
    /// Maps each surviving original row to its new index and classifies it. Supplied identities
    /// keep their data with an updated index; unclaimed rows become SelectedCreator or External.
    /// </summary>
    private static List<GameplayPresetRowIdentity> BuildExistingIdentities(
        GameplayRecipeDraftRequest request,
        Preset draft,
        int existingCount,
        int insertionIndex,
        int insertedCount,
        IReadOnlyList<int> removedRowIndices)
    {
        // Indices are checked against the original row count, before any swap removal.
        if (request.ExistingRowIdentities.Any(identity =>
            identity.RowIndex < 0 || identity.RowIndex >= existingCount))
        {
            throw new ArgumentOutOfRangeException(
                nameof(request), "An existing row identity points outside the destination preset.");
        }

        // Each original row may carry at most one supplied identity.
        if (request.ExistingRowIdentities
            .GroupBy(identity => identity.RowIndex)
            .Any(group => group.Count() > 1))
        {
            throw new ArgumentException(
                "An existing row has more than one recipe identity.",
                nameof(request));
        }

        var existingByOldRow = request.ExistingRowIdentities.ToDictionary(
            identity => identity.RowIndex);
        var result = new List<GameplayPresetRowIdentity>(
            existingCount + insertedCount);
        var selectedCreatorCatalogueNames = new HashSet<string>(
            request.SelectedCreatorCatalogueNames ?? Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        var removedRows = new HashSet<int>(removedRowIndices);
        for (var oldIndex = 0; oldIndex < existingCount; oldIndex++)
        {
            if (removedRows.Contains(oldIndex))
            {
                continue;
            }

            // Example: rows 2 and 5 removed, 3 rows inserted at 2. Original row 6 shifts to 4,
            // then to 7; original row 3 shifts to 2, then to 5; original row 1 stays at 1.
            var removedBefore = removedRowIndices.Count(index => index < oldIndex);
            var shiftedIndex = oldIndex - removedBefore;
            var newIndex = shiftedIndex >= insertionIndex
                ? shiftedIndex + insertedCount
                : shiftedIndex;
            var row = draft.Options[newIndex];
            // Separators always get a Separator identity, even if the caller supplied a different
            // identity for that row.
            if (row.Separator)
            {
                result.Add(new GameplayPresetRowIdentity(
                    newIndex, null, GameplayPresetRowKind.Separator,
                    true));
            }
            else if (existingByOldRow.TryGetValue(oldIndex, out var existing))
            {
                result.Add(existing with { RowIndex = newIndex });
            }
            else
            {
                result.Add(IsSelectedCreatorRow(
                    row, request.Release.Source.ModderName,
                    selectedCreatorCatalogueNames)
                    ? new GameplayPresetRowIdentity(
                        newIndex, null,
                        GameplayPresetRowKind.SelectedCreator, false)
                    : new GameplayPresetRowIdentity(
                        newIndex, null,
                        GameplayPresetRowKind.External, false));
            }
        }

        return result;
    }

    /// <summary>
    /// A null target profile becomes an empty string, and the row list starts empty.
    /// </summary>
    private static Preset CreateNewPreset(GameplayRecipeDraftRequest request) => new()
    {
        Name = request.Recipe.Title,
        Curator = "Community draft",
        Description = request.Recipe.Summary,
        TargetFmmProfile = request.NewPresetTargetFmmProfile ?? string.Empty,
        Options = []
    };

    /// <summary>
    /// A new Options list lets Build remove and insert rows without touching the source preset's
    /// list.
    /// </summary>
    private static Preset DeepCopy(Preset source) => new()
    {
        Name = source.Name,
        Curator = source.Curator,
        Description = source.Description,
        TargetFmmProfile = source.TargetFmmProfile,
        Options = source.Options.Select(DeepCopy).ToList()
    };

    /// <summary>
    /// The binding is record-copied, so changing one on the draft leaves the source row's instance
    /// alone.
    /// </summary>
    private static ModOption DeepCopy(ModOption source) => new()
    {
        Name = source.Name,
        Comment = source.Comment,
        Separator = source.Separator,
        Tag = source.Tag,
        Modder = source.Modder,
        Category = source.Category,
        Status = source.Status,
        SourcePath = source.SourcePath,
        StatusDetail = source.StatusDetail,
        RecipeBinding = source.RecipeBinding is null
            ? null
            : source.RecipeBinding with { }
    };

    /// <summary>
    /// AfterRow accepts indices 0 through rowCount - 1 and inserts just after that row; with 4
    /// rows, AfterRow 3 gives 4, the end. SwapSelectedCreator reaches this method only when no rows
    /// were removed, so it appends.
    /// </summary>
    private static int ResolveInsertionIndex(
        GameplayRecipeInsertionPoint insertionPoint, int rowCount)
    {
        return insertionPoint.Kind switch
        {
            GameplayRecipeInsertionKind.Beginning => 0,
            GameplayRecipeInsertionKind.End
                or GameplayRecipeInsertionKind.SwapSelectedCreator
                => rowCount,
            GameplayRecipeInsertionKind.AfterRow
                when insertionPoint.AfterRowIndex is >= 0
                    and int afterRowIndex && afterRowIndex < rowCount
                => afterRowIndex + 1,
            GameplayRecipeInsertionKind.AfterRow
                => throw new ArgumentOutOfRangeException(
                    nameof(insertionPoint),
                    "The insertion row is outside the destination preset."),
            _ => throw new ArgumentOutOfRangeException(nameof(insertionPoint))
        };
    }
}
