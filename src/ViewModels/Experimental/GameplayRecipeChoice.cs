/*
 * Display models for picking gameplay recipes and builder options. A recipe choice derives its
 * list text from the recipe: a padded number, an upper-cased axis chip, a variant meter and a
 * short summary preview. The small records return their display name from ToString, so list
 * controls can show them directly.
 */
using FCModHub.Models;
using FCModHub.Models.Gameplay;

namespace FCModHub.ViewModels.Experimental;

public sealed class GameplayRecipeChoiceViewModel
{
    public GameplayRecipeChoiceViewModel(
        GameplayRecipe recipe,
        int number,
        int variantCount = 0,
        string variantAxis = "")
    {
        Recipe = recipe;
        // Pads to at least two digits: 3 becomes "03", while 12 and 123 are unchanged.
        NumberText = number.ToString("00");
        VariantCount = variantCount;
        AxisChipText = variantAxis.ToUpperInvariant();
        // Builds one segment per variant and fills those at or before the recipe's position, so
        // position 2 of 4 gives filled, filled, empty, empty. A count of zero gives no segments.
        MeterSegments = Enumerable.Range(1, variantCount)
            .Select(position => new GameplayMeterSegmentViewModel(position <= recipe.Variant.Position))
            .ToArray();
    }

    public GameplayRecipe Recipe { get; }

    public string NumberText { get; }

    public int VariantCount { get; }

    public string AxisChipText { get; }

    public IReadOnlyList<GameplayMeterSegmentViewModel> MeterSegments { get; }

    public bool HasAxis => VariantCount > 0 && AxisChipText.Length > 0;

    public string PositionText => VariantCount > 0
        ? $"{Recipe.Variant.Position} OF {VariantCount}"
        : string.Empty;

    public string DisplayTitle => Recipe.Variant.Title;

    public string Summary => Recipe.Summary;

    public string Description => SummaryPreview(Recipe.Summary);

    private static string SummaryPreview(string summary)
    {
        // A null separator splits on any whitespace, so runs of spaces, tabs and newlines collapse
        // to single spaces.
        var normalized = string.Join(" ", summary.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length <= 160)
        {
            return normalized;
        }

        // Searches backward from index 159 so the cut lands on a word boundary, falling back to a
        // hard cut at 159 characters when no space is found past index 0; the preview plus
        // ellipsis stays within 160 characters.
        var cut = normalized.LastIndexOf(' ', 159);
        return $"{normalized[..(cut > 0 ? cut : 159)].TrimEnd()}…";
    }

    public string ModCountText => Recipe.Entries.Count == 1
        ? "1 MOD"
        : $"{Recipe.Entries.Count} MODS";
}

public sealed record GameplayPillViewModel(string Text, bool IsAccent);

public sealed record GameplayMeterSegmentViewModel(bool Filled);

public sealed record GameplayBuilderProfileChoice(Profile Profile)
{
    public string DisplayName => Profile.DisplayName;

    public override string ToString() => DisplayName;
}

public sealed record GameplayCollectionChoice(GameplayCollection Collection)
{
    public string DisplayName => Collection.DisplayName;

    public override string ToString() => DisplayName;
}

public sealed record GameplayDestinationChoice(
    string DisplayName,
    bool IsNew,
    Preset? DestinationPreset = null)
{
    public override string ToString() => DisplayName;
}

public sealed record GameplayTargetChoice(string DisplayName, string Value)
{
    public override string ToString() => DisplayName;
}

public sealed record GameplayInsertionChoice(
    string DisplayName,
    Services.Gameplay.GameplayRecipeInsertionPoint InsertionPoint)
{
    public override string ToString() => DisplayName;
}
