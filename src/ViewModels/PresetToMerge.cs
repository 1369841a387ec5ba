/*
 * Pairs a preset's name with a merge priority; only priority changes raise change notifications to
 * bound views.
 */
using ReactiveUI;

namespace FCModHub.ViewModels;

public class PresetToMerge : ViewModelBase
{
    private int _priorityNumber;
    public int PriorityNumber
    {
        get => _priorityNumber;
        set => this.RaiseAndSetIfChanged(ref _priorityNumber, value);
    }
    /// <summary>
    /// Plain auto-property, so changing the name after binding does not update views.
    /// </summary>
    public string PresetName { get; set; } = string.Empty;
}
