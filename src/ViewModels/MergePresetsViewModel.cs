/*
 * Backs a dialog where the user picks preset names, orders them and merges the chosen presets into
 * one Preset. AvailablePresets feeds FilteredAvailablePresets, which keeps only names that match
 * SearchText and are not already in SelectedPresetsToMerge. The add, remove and move commands edit
 * SelectedPresetsToMerge and renumber priorities. A merged Rx subscription, plus direct calls from
 * the commands, rebuilds the filtered list whenever the search text or either collection changes.
 * MergeCommand loads each selected preset file, combines their options, and passes the result (or
 * null on cancel or error) to CloseDialogInteraction, which the view must handle; Dispose ends the
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using FCModHub.Helpers;
using FCModHub.Models;
using FCModHub.Services;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace FCModHub.ViewModels
{
    /// <summary>
    /// ViewModel for the Merge Presets dialog.
    /// </summary>
    public class MergePresetsViewModel : ViewModelBase, System.IDisposable
    {
        private readonly ILogger<MergePresetsViewModel> _logger;
        private readonly IPresetLibraryService _presetLibraryService;
        private readonly IPathService _pathService;
        /// <summary>
        /// Holds the filter subscription so Dispose can end it.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();
        /// <summary>
        /// Set once by Dispose; the filter subscription also checks it so late events do nothing
        /// after disposal.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// True only while SafelyUpdateSelectedItems rewrites the list box selection; the filter
        /// subscription skips its rebuild while this is set.
        /// </summary>
        private bool _suppressReactiveUpdates;
        private string _searchText = string.Empty;

        public string SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }

        // Available presets that can be merged
        public ObservableCollection<string> AvailablePresets { get; } = new ObservableCollection<string>();

        // Filtered available presets (excludes items already in SelectedPresetsToMerge)
        public ObservableCollection<string> FilteredAvailablePresets { get; } = new ObservableCollection<string>();

        // Selected presets with priority numbers (order in collection = priority order)
        public ObservableCollection<PresetToMerge> SelectedPresetsToMerge { get; } = new ObservableCollection<PresetToMerge>();

        // Selected items in available presets ListBox
        public ObservableCollection<object> SelectedAvailablePresetsFromListBox { get; } = new ObservableCollection<object>();

        // Selected items in merged presets ListBox
        public ObservableCollection<object> SelectedItemsFromListBox { get; } = new ObservableCollection<object>();

        /// <summary>
        /// Emits the merged preset, or null when the merge is refused or fails.
        /// </summary>
        public ReactiveCommand<Unit, Preset?> MergeCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        public ReactiveCommand<Unit, Unit> AddPresetCommand { get; }
        public ReactiveCommand<Unit, Unit> RemovePresetCommand { get; }
        public ReactiveCommand<Unit, Unit> ClearSearchTextCommand { get; }
        public ReactiveCommand<Unit, Unit> MovePresetUpCommand { get; }
        public ReactiveCommand<Unit, Unit> MovePresetDownCommand { get; }
        /// <summary>
        /// Handled by the view to close the dialog; the argument is the merged preset, or null for
        /// cancel or error.
        /// </summary>
        public Interaction<Preset?, Unit> CloseDialogInteraction { get; } = new Interaction<Preset?, Unit>();

        public MergePresetsViewModel(
            ILogger<MergePresetsViewModel> logger,
            IPresetLibraryService presetLibraryService,
            IPathService pathService)
        {
            _logger = logger;
            _presetLibraryService = presetLibraryService;
            _pathService = pathService;

            // Initialize merge command
            var canMerge = this.WhenAnyValue(x => x.SelectedPresetsToMerge.Count, count => count >= 2);
            // Enabled only while at least two presets are in the merge list; MergePresetsAsync
            // repeats this check.
            MergeCommand = ReactiveCommand.CreateFromTask(MergePresetsAsync, canMerge);
            CancelCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Null signals that nothing was merged.
                await CloseDialogInteraction.Handle(null!);
            });

            // Initialize search-related commands
            var canClearSearch = this.WhenAnyValue(x => x.SearchText, text => !string.IsNullOrEmpty(text));
            ClearSearchTextCommand = ReactiveCommand.Create(() => { SearchText = string.Empty; }, canClearSearch);

            // Initialize add preset command
            var canAdd = this.WhenAnyValue(x => x.SelectedAvailablePresetsFromListBox.Count, count => count > 0);
            AddPresetCommand = ReactiveCommand.Create(() =>
            {
                // OfType drops any list box entry that is not a string.
                var selectedItems = SelectedAvailablePresetsFromListBox.OfType<string>().ToList();
                if (selectedItems.Any())
                {
                    // Seeded with names already queued and extended inside the loop, so a name is
                    // added once even if it is already queued or appears twice in the selection.
                    var existingPresetNames = new HashSet<string>(SelectedPresetsToMerge.Select(p => p.PresetName));
                    var addedNewPreset = false;
                    foreach (var presetName in selectedItems)
                    {
                        if (!existingPresetNames.Contains(presetName))
                        {
                            SelectedPresetsToMerge.Add(new PresetToMerge { PresetName = presetName });
                            existingPresetNames.Add(presetName);
                            addedNewPreset = true;
                        }
                    }
                    // Renumbering and filtering run only when something was actually added.
                    if (addedNewPreset)
                    {
                        UpdatePriorityNumbers();
                        UpdateFilteredAvailablePresets();
                    }
                    // The selection is cleared even when every selected name was already queued.
                    SelectedAvailablePresetsFromListBox.Clear();
                }
            }, canAdd);

            // Initialize remove preset command
            var canRemove = this.WhenAnyValue(x => x.SelectedItemsFromListBox.Count, count => count > 0);
            RemovePresetCommand = ReactiveCommand.Create(() =>
            {
                // Only PresetToMerge entries are used; other selected objects are ignored.
                var itemsToRemove = SelectedItemsFromListBox?.OfType<PresetToMerge>().ToList() ?? new List<PresetToMerge>();
                if (itemsToRemove?.Any() == true)
                {
                    foreach (var item in itemsToRemove)
                    {
                        // Remove leaves the collection unchanged for an item it does not hold.
                        SelectedPresetsToMerge.Remove(item);
                    }
                    // Removal leaves gaps in the priority numbers and hides nothing, so both are
                    // recomputed.
                    UpdatePriorityNumbers();
                    UpdateFilteredAvailablePresets();
                }
            }, canRemove);

            // Initialize MovePresetUpCommand and MovePresetDownCommand
            var canMoveSelectedPresetsUp = this.WhenAnyValue(
                    x => x.SelectedItemsFromListBox.Count,
                    x => x.SelectedPresetsToMerge.Count,
                    (selectedItemsCount, mergedPresetsCount) =>
                    {
                        // Re-evaluated whenever either collection's Count changes. Items not in
                        // the merge list get IndexOf -1 and sort first, so the Contains check
                        // below then disables the command.
                        var itemsOfType = SelectedItemsFromListBox?.OfType<PresetToMerge>().ToList() ?? new List<PresetToMerge>();
                        if (itemsOfType == null || !itemsOfType.Any() || !SelectedPresetsToMerge.Any())
                        {
                            return false;
                        }
                        var orderedSelectedItems = itemsOfType
                            .OrderBy(item => SelectedPresetsToMerge.IndexOf(item))
                            .ToList();
                        if (!orderedSelectedItems.Any() || !SelectedPresetsToMerge.Contains(orderedSelectedItems.First()))
                        {
                            return false;
                        }
                        var firstSelectedItemInOriginalCollectionIndex = SelectedPresetsToMerge.IndexOf(orderedSelectedItems.First());
                        // Moving up is possible only when the topmost selected item is not already
                        // at index 0.
                        return firstSelectedItemInOriginalCollectionIndex > 0;
                    }
                );

            MovePresetUpCommand = ReactiveCommand.Create(() =>
            {
                var itemsOfType = SelectedItemsFromListBox?.OfType<PresetToMerge>().ToList() ?? new List<PresetToMerge>();
                if (itemsOfType == null || !itemsOfType.Any())
                {
                    return;
                }
                // A separate copy is kept so the full original selection can be restored after the
                // move.
                var itemsToMove = itemsOfType.ToList();
                // Selected items are ordered by their current position, dropping any that are no
                // longer in the merge list.
                var orderedSelectedItems = itemsToMove
                    .Where(item => SelectedPresetsToMerge.Contains(item))
                    .OrderBy(item => SelectedPresetsToMerge.IndexOf(item))
                    .ToList();
                if (!orderedSelectedItems.Any())
                {
                    return;
                }
                if (!orderedSelectedItems.All(item => SelectedPresetsToMerge.Contains(item)))
                {
                    return;
                }
                var firstItemIndex = SelectedPresetsToMerge.IndexOf(orderedSelectedItems.First());
                if (firstItemIndex > 0)
                {
                    // Target is the slot just above the topmost selected item. With [A,B,C,D] and
                    // C,D selected: index 2, target 1; MovePresets yields [A,C,D,B].
                    MovePresets(new List<PresetToMerge>(orderedSelectedItems), firstItemIndex - 1);
                    // Re-selects the moved items, keeping only those still in the list.
                    SafelyUpdateSelectedItems(itemsToMove);
                }
            }, canMoveSelectedPresetsUp);

            var canMoveSelectedPresetsDown = this.WhenAnyValue(
                    x => x.SelectedItemsFromListBox.Count,
                    x => x.SelectedPresetsToMerge.Count,
                    (selectedItemsCount, mergedPresetsCount) =>
                    {
                        var itemsOfType = SelectedItemsFromListBox?.OfType<PresetToMerge>().ToList() ?? new List<PresetToMerge>();
                        if (itemsOfType == null || !itemsOfType.Any() || !SelectedPresetsToMerge.Any())
                        {
                            return false;
                        }
                        var orderedSelectedItems = itemsOfType
                            .OrderBy(item => SelectedPresetsToMerge.IndexOf(item))
                            .ToList();
                        if (!orderedSelectedItems.Any() || !SelectedPresetsToMerge.Contains(orderedSelectedItems.Last()))
                        {
                            return false;
                        }
                        var lastSelectedItemInOriginalCollectionIndex = SelectedPresetsToMerge.IndexOf(orderedSelectedItems.Last());
                        // Moving down is possible only when the bottommost selected item is not
                        // already last.
                        return lastSelectedItemInOriginalCollectionIndex < SelectedPresetsToMerge.Count - 1;
                    }
                );

            MovePresetDownCommand = ReactiveCommand.Create(() =>
            {
                var itemsOfType = SelectedItemsFromListBox?.OfType<PresetToMerge>().ToList() ?? new List<PresetToMerge>();
                if (itemsOfType == null || !itemsOfType.Any())
                {
                    return;
                }
                var itemsToMove = itemsOfType.ToList();
                var orderedSelectedItems = itemsToMove
                    .Where(item => SelectedPresetsToMerge.Contains(item))
                    .OrderBy(item => SelectedPresetsToMerge.IndexOf(item))
                    .ToList();
                if (!orderedSelectedItems.Any())
                {
                    return;
                }
                if (!orderedSelectedItems.All(item => SelectedPresetsToMerge.Contains(item)))
                {
                    return;
                }
                var lastSelectedItemInOriginalCollectionIndex = SelectedPresetsToMerge.IndexOf(orderedSelectedItems.Last());
                if (lastSelectedItemInOriginalCollectionIndex < SelectedPresetsToMerge.Count - 1)
                {
                    // A drop index means insert before the item at that original index, so +2
                    // lands after the next item. With [A,B,C,D] and A,B selected: last index 1,
                    // target 3, result [C,A,B,D]. Non-adjacent picks are gathered: [A,B,C,D,E]
                    // with A,C selected gives [B,D,A,C,E].
                    var targetDropIndex = lastSelectedItemInOriginalCollectionIndex + 2;
                    MovePresets(new List<PresetToMerge>(orderedSelectedItems), targetDropIndex);
                    // Same selection restore as in the move-up command.
                    SafelyUpdateSelectedItems(itemsToMove);
                }
            }, canMoveSelectedPresetsDown);

            // Set up reactive subscription for search text changes
            var searchTextTrigger = this.WhenAnyValue(x => x.SearchText)
                .Throttle(System.TimeSpan.FromMilliseconds(200), RxApp.MainThreadScheduler)
                .DistinctUntilChanged();

            // Set up reactive subscription for AvailablePresets changes
            var availablePresetsTrigger = Observable.FromEventPattern<System.Collections.Specialized.NotifyCollectionChangedEventHandler,
                    System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                    h => AvailablePresets.CollectionChanged += h,
                    h => AvailablePresets.CollectionChanged -= h)
                .Select(_ => Unit.Default)
                .StartWith(Unit.Default);

            // Set up reactive subscription for SelectedPresetsToMerge changes
            var mergeTrigger = Observable.FromEventPattern<
                System.Collections.Specialized.NotifyCollectionChangedEventHandler,
                System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                    h => SelectedPresetsToMerge.CollectionChanged += h,
                    h => SelectedPresetsToMerge.CollectionChanged -= h)
                .Select(_ => Unit.Default)
                .StartWith(Unit.Default);

            // Combine all triggers and update filtered presets
            var filterSubscription = Observable.Merge(
                    searchTextTrigger.Select(_ => Unit.Default),
                    availablePresetsTrigger,
                    mergeTrigger)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    // Exceptions are logged here so a failing rebuild does not end the
                    // subscription.
                    try
                    {
                        // The rebuild is skipped while the selection is being rewritten or after
                        // Dispose.
                        if (!_suppressReactiveUpdates && !_disposed)
                            UpdateFilteredAvailablePresets();
                    }
                    catch (System.Exception ex)
                    {
                        _logger.LogError(ex, "Error in reactive subscription for UpdateFilteredAvailablePresets");
                    }
                });

            filterSubscription.DisposeWith(_disposables);
        }

        /// <summary>
        /// Loads available presets from the given list
        /// </summary>
        public void LoadAvailablePresets(IEnumerable<string> presets)
        {
            // Clear and each Add raise change events that queue rebuilds; the direct call at the
            // end makes the filtered list correct at once.
            AvailablePresets.Clear();
            foreach (var preset in presets)
            {
                AvailablePresets.Add(preset);
            }
            UpdateFilteredAvailablePresets();
        }

        /// <summary>
        /// Updates the filtered available presets based on current selections and search text
        /// </summary>
        private void UpdateFilteredAvailablePresets()
        {
            try
            {
                // The list is emptied first and rebuilt from scratch, so it never keeps stale
                // entries.
                FilteredAvailablePresets.Clear();
                
                // Safety check
                if (AvailablePresets == null || SelectedPresetsToMerge == null)
                {
                    _logger.LogWarning("UpdateFilteredAvailablePresets: Collections are null");
                    return;
                }
                
                // Get set of already selected preset names for fast lookup
                var selectedPresetNames = new HashSet<string>(
                    SelectedPresetsToMerge.Select(p => p.PresetName).Where(name => !string.IsNullOrEmpty(name)));

                // Filter available presets with null checks
                var filteredPresets = AvailablePresets.AsEnumerable();
                
                // Apply search filter if there's search text
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // Case-insensitive substring match; a blank or whitespace-only search applies
                    // no filter. For example, "ult" matches "Ultimate Pack".
                    filteredPresets = filteredPresets.Where(preset => 
                        preset?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true);
                }

                // Add filtered presets that are not already selected
                foreach (var preset in filteredPresets)
                {
                    // Empty names and names already queued are skipped; duplicate names in
                    // AvailablePresets are both shown.
                    if (!string.IsNullOrEmpty(preset) && !selectedPresetNames.Contains(preset))
                    {
                        FilteredAvailablePresets.Add(preset);
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error in UpdateFilteredAvailablePresets");
                // Don't rethrow here as this could cause cascading failures in UI
                // Just ensure we have a safe empty state
                try
                {
                    // On any error the visible list is left empty rather than part-filled.
                    FilteredAvailablePresets.Clear();
                }
                catch
                {
                    _logger.LogError("Failed to clear FilteredAvailablePresets after error");
                }
            }
        }

        /// <summary>
        /// Updates priority numbers based on current order in the collection
        /// </summary>
        private void UpdatePriorityNumbers()
        {
            // The top item gets the highest number and the bottom gets 1; with three items the
            // numbers are 3, 2, 1.
            for (int i = 0; i < SelectedPresetsToMerge.Count; i++)
            {
                SelectedPresetsToMerge[i].PriorityNumber = SelectedPresetsToMerge.Count - i;
            }
        }

        /// <summary>
        /// Moves a collection of selected items to a target position
        /// </summary>
        /// <param name="itemsToMove">Collection of items to move</param>
        /// <param name="targetDropIndexInOriginalList">Target index in the original list</param>
        public void MovePresets(List<PresetToMerge> itemsToMove, int targetDropIndexInOriginalList)
        {
            // An empty or null list is a no-op; items not in the merge list are dropped below
            // through IndexOf -1.
            if (itemsToMove == null || !itemsToMove.Any())
            {
                return;
            }

            // Sort items by their ORIGINAL index
            var sortedItems = itemsToMove.Select(item => new { Item = item, OriginalIndex = SelectedPresetsToMerge.IndexOf(item) })
                .Where(x => x.OriginalIndex != -1) // Ensure items are still in the collection
                .OrderBy(x => x.OriginalIndex)
                .ToList();

            if (!sortedItems.Any())
                return;

            // Count how many sorted items were *before* the drop point in the original list
            int offset = sortedItems.Count(x => x.OriginalIndex < targetDropIndexInOriginalList);

            // Remove items from bottom to top to keep indices stable
            foreach (var sorted in sortedItems.OrderByDescending(x => x.OriginalIndex))
            {
                // Removing from the highest index down keeps the stored lower indices valid.
                SelectedPresetsToMerge.RemoveAt(sorted.OriginalIndex);
            }

            // Adjust target index to account for removed items
            int adjustedTargetIndex = targetDropIndexInOriginalList - offset;
            // Clamped so an out-of-range drop index appends or inserts at the top instead of
            // throwing.
            adjustedTargetIndex = Math.Max(0, Math.Min(adjustedTargetIndex, SelectedPresetsToMerge.Count));

            // Reinsert items in original relative order
            for (int i = 0; i < sortedItems.Count; i++)
            {
                // Items are reinserted as one contiguous block in their original relative order.
                SelectedPresetsToMerge.Insert(adjustedTargetIndex + i, sortedItems[i].Item);
            }
            UpdatePriorityNumbers();
        }

        /// <summary>
        /// Moves a single item to a target position
        /// </summary>
        public void MovePreset(PresetToMerge draggedItem, int targetIndex)
        {
            // An item not in the merge list is ignored.
            if (draggedItem == null || !SelectedPresetsToMerge.Contains(draggedItem))
            {
                return;
            }

            var originalIndex = SelectedPresetsToMerge.IndexOf(draggedItem);
            // Dropping onto its own index changes nothing.
            if (originalIndex == targetIndex)
            {
                return;
            }

            SelectedPresetsToMerge.RemoveAt(originalIndex);

            // targetIndex refers to the list before removal, so a target below the item moves up
            // by one. With [A,B,C,D], dragging A to 3 removes A, uses 2, and gives [B,C,A,D].
            if (targetIndex > originalIndex)
            {
                targetIndex--;
            }

            // Clamped to the shortened list so any targetIndex lands at one of its ends.
            targetIndex = Math.Max(0, Math.Min(targetIndex, SelectedPresetsToMerge.Count));
            SelectedPresetsToMerge.Insert(targetIndex, draggedItem);
            UpdatePriorityNumbers();
        }

        /// <summary>
        /// Safely updates selected items in the UI
        /// </summary>
        public void SafelyUpdateSelectedItems(IEnumerable<PresetToMerge> itemsToSelect)
        {
            try
            {
                // The flag is reset in finally even if the rewrite throws.
                _suppressReactiveUpdates = true;
                SelectedItemsFromListBox.Clear();
                foreach (var item in itemsToSelect)
                {
                    // Items removed from the merge list meanwhile are not re-selected.
                    if (SelectedPresetsToMerge.Contains(item))
                    {
                        SelectedItemsFromListBox.Add(item);
                    }
                }
            }
            finally
            {
                _suppressReactiveUpdates = false;
            }
        }

        /// <summary>
        /// Adds an initial preset to the merge list
        /// </summary>
        public void AddInitialPreset(string presetName)
        {
            // Empty names and names already queued are ignored, so calling this more than once is
            // harmless.
            if (string.IsNullOrEmpty(presetName) || SelectedPresetsToMerge.Any(p => p.PresetName == presetName))
            {
                return; // Don't add empty or duplicate presets
            }

            var presetToMerge = new PresetToMerge { PresetName = presetName };
            SelectedPresetsToMerge.Add(presetToMerge);
            UpdatePriorityNumbers();
            UpdateFilteredAvailablePresets();
        }

        /// <summary>
        /// Merges presets based on the current selection order
        /// </summary>
        private async Task<Preset?> MergePresetsAsync()
        {
            try
            {
                // Guards direct calls; the command itself is disabled below two items.
                if (SelectedPresetsToMerge.Count < 2)
                {
                    _logger.LogWarning("Cannot merge - need at least 2 presets selected");
                    return null;
                }

                _logger.LogInformation("Starting merge of {Count} presets", SelectedPresetsToMerge.Count);

                // Load all selected presets in order
                var loadedPresets = new List<Preset>();
                foreach (var presetToMerge in SelectedPresetsToMerge)
                {
                    // Find the preset file in the library
                    var presetFilePath = Path.Combine(_pathService.PresetsDir, $"{presetToMerge.PresetName.ToSafeFileName()}.json");
                    var preset = await _presetLibraryService.LoadPresetAsync(presetFilePath);
                    
                    if (preset == null)
                    {
                        _logger.LogError("Failed to load preset: {PresetName}", presetToMerge.PresetName);
                        // One missing preset aborts the whole merge; this path returns null
                        // without closing the dialog.
                        return null;
                    }
                    
                    loadedPresets.Add(preset);
                }

                // Get metadata from the last preset in the list
                var lastPreset = loadedPresets.Last();
                // Name, curator, description and target profile all come from the last preset in
                // the list.
                var mergedPreset = new Preset
                {
                    Name = lastPreset.Name,
                    Curator = lastPreset.Curator,
                    Description = lastPreset.Description,
                    TargetFmmProfile = lastPreset.TargetFmmProfile,
                    Options = new List<ModOption>()
                };

                // Process presets in reverse order (bottom to top); the first occurrence of a mod wins
                var processedModNames = new HashSet<string>();
                // One group per preset, so the options of each preset stay together in the result.
                var modOptionsGroupedByPreset = new List<List<ModOption>>();
                
                // Walking from the bottom, the first preset to list a mod claims it. For list
                // A=[x,y], B=[y,z], B gives [y,z] and A gives [x]; after the reverse the result is
                // x,y,z.
                for (int i = loadedPresets.Count - 1; i >= 0; i--) // Process in reverse order (bottom to top)
                {
                    var preset = loadedPresets[i];
                    var currentPresetModOptions = new List<ModOption>();
                    
                    foreach (var modOption in preset.Options)
                    {
                        // Skip if we've already added this mod. Separators are always kept: every
                        // native separator shares the name "Separator".
                        if (!modOption.Separator && processedModNames.Contains(modOption.Name))
                            continue;
                            
                        // Add the mod option from this preset
                        currentPresetModOptions.Add(modOption);
                        // The name is recorded for separators too, but separators skip the check
                        // so they are never dropped.
                        processedModNames.Add(modOption.Name);
                    }
                    
                    // Only add the group if it contains any mod options
                    if (currentPresetModOptions.Any())
                    {
                        // Presets whose options were all claimed already add no empty group.
                        modOptionsGroupedByPreset.Add(currentPresetModOptions);
                    }
                }
                
                // Reverse the grouped list so that the presets are in the original order
                modOptionsGroupedByPreset.Reverse();
                
                // Flatten the grouped mod options back into a single list in the correct order
                foreach (var modGroup in modOptionsGroupedByPreset)
                {
                    mergedPreset.Options.AddRange(modGroup);
                }

                _logger.LogInformation("Merged preset created with {ModCount} mods from {PresetCount} presets", 
                    mergedPreset.Options.Count, loadedPresets.Count);

                // The dialog is closed with the merged preset before it is returned to the
                // command.
                await CloseDialogInteraction.Handle(mergedPreset);
                return mergedPreset;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error merging presets");
                // Any error closes the dialog with null so the caller sees no result.
                await CloseDialogInteraction.Handle(null!);
                return null;
            }
        }

        /// <summary>
        /// Disposes resources used by the ViewModel.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first disposing call.
            if (!_disposed && disposing)
            {
                // Ends the filter subscription and detaches its collection event handlers.
                _disposables?.Dispose();
                _disposed = true;
            }
        }

        /// <summary>
        /// Cleans up all resources used by the ViewModel.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Calls Dispose(true) and then tells the runtime that no finalizer needs to run.
            GC.SuppressFinalize(this);
        }
    }
}
