/*
 * Builds a read-only preview of a shared preset: the header fields are copied as they are, and
 * each option becomes a record carrying its display label, visibility flags and a priority number.
 * Priorities count down over the non-separator options, so the first real option gets the highest
 * number and the last gets 1.
 */
using FCModHub.Models.Online;

namespace FCModHub.ViewModels.Experimental;

public sealed class SharedPresetPreviewViewModel
{
    public SharedPresetPreviewViewModel(SharedPresetV1 preset)
    {
        ArgumentNullException.ThrowIfNull(preset);

        Name = preset.Name;
        Curator = preset.Curator;
        Description = preset.Description;
        // Example: for options [A, separator, B, C] the count is 3, so A=3, the separator gets 0,
        // B=2 and C=1. This relies on ToList evaluating the Select in order and on the
        // post-decrement.
        var nextPriority = preset.Options.Count(option => !option.Separator);
        Options = preset.Options.Select(option => new SharedOptionPreviewViewModel(
                option.Name,
                option.Comment,
                option.Tag,
                option.Modder,
                option.Separator,
                option.Separator ? 0 : nextPriority--))
            .ToList();
    }

    public string Name { get; }
    public string Curator { get; }
    public string Description { get; }
    public bool HasCurator => !string.IsNullOrWhiteSpace(Curator);
    public bool HasDescription => !string.IsNullOrEmpty(Description);
    public string CuratorText => HasCurator ? $"by {Curator}" : string.Empty;
    public IReadOnlyList<SharedOptionPreviewViewModel> Options { get; }
    /// <summary>
    /// The count includes separators as well as real options.
    /// </summary>
    public string OptionCountText => Options.Count == 1 ? "1 item" : $"{Options.Count} items";
}

public sealed record SharedOptionPreviewViewModel(
    string Name,
    string Comment,
    string Tag,
    string Modder,
    bool Separator,
    int PriorityNumber)
{
    /// <summary>
    /// A separator shows its Tag when one is set, and its Name otherwise.
    /// </summary>
    public string DisplayLabel => Separator && !string.IsNullOrWhiteSpace(Tag) ? Tag : Name;
    public bool HasModder => !Separator && !string.IsNullOrWhiteSpace(Modder);
    public bool ShowPriorityNumber => !Separator;
    public bool HasComment => !Separator && !string.IsNullOrWhiteSpace(Comment);
    public string PriorityText => $"PRIORITY {PriorityNumber}";
    public string PriorityAccessibilityName => $"FMM priority {PriorityNumber}";
    /// <summary>
    /// Separators are announced as sections; real options include the modder only when HasModder is
    /// true.
    /// </summary>
    public string AccessibilityName => Separator
        ? $"Section {DisplayLabel}"
        : HasModder ? $"{Name}, modder {Modder}, FMM priority {PriorityNumber}"
                    : $"{Name}, FMM priority {PriorityNumber}";
}
