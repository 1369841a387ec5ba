/*
 * Backs the preset editing dialog: it holds the preset being edited as an ordered list of row view
 * models, a catalogue of mod options loaded for the selected profile, and a filtered view of that
 * catalogue that leaves out mods already in the preset. LoadPreset or LoadPresetWithProcessedMods
 * must run first: they fill the rows and profiles, pick a profile and load its catalogue, and from
 * then on reactive subscriptions refilter on search text, profile and collection changes. Commands
 * add, remove, reorder and label rows, and smart search looks for a catalogue replacement for a
 * row whose mod was not found. Saving checks an optional gameplay recipe, writes the preset
 * through the library service, adds a version suffix when a name is taken, handles renames, and
 * closes the dialog through CloseDialogInteraction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using FCModHub.Models;
using FCModHub.Services;
using FCModHub.Services.Gameplay;
using Microsoft.Extensions.Logging;
using System.IO;
using FCModHub.Helpers;
using System.Text.RegularExpressions;

namespace FCModHub.ViewModels
{
    /// <summary>
    /// Its reactive subscriptions are held in _disposables and end on Dispose; they also check
    /// _disposed before doing any work.
    /// </summary>
    public class EditPresetViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Name given to every separator row that AddNativeSeparatorCommand inserts; the row's
        /// visible label goes in Tag, not in this name.
        /// </summary>
        private const string NativeSeparatorOptionName = "Separator";

        private readonly ILogger<EditPresetViewModel> _logger;
        private readonly IProfileService _profileService;
        private readonly IPresetLibraryService _presetLibraryService;
        private readonly IPathService _pathService;
        private readonly IFileSystemService _fileSystemService;
        private readonly ISmartSearchService _smartSearchService;
        /// <summary>
        /// Null unless both a recipe resolver and a recipe validator reach the constructor; while
        /// it is null, ValidateGameplayRecipeBeforeSaveAsync blocks any save that has a recipe
        /// context.
        /// </summary>
        private readonly GameplayRecipeEditorGuard? _gameplayRecipeEditorGuard;
        private readonly CompositeDisposable _disposables = new();
        private bool _disposed;
        /// <summary>
        /// Set while the catalogue loads or the selection is rebuilt. While it is true, the merged
        /// refilter subscription and the selection Count subscription skip their work, so a burst
        /// of collection changes neither refilters at each step nor clears SelectedNotFoundMod
        /// partway through.
        /// </summary>
        private bool _suppressReactiveUpdates;
        // Counts catalogue loads. LoadPreset's own load and the SelectedProfile subscription's can
        // overlap, and a load that a newer one overtook drops its result, so entries are listed once.
        private int _catalogueLoadVersion;
        // The profile whose catalogue was loaded last. The SelectedProfile subscription skips it, so
        // a direct load (LoadPreset, smart search) is not cleared and repeated, nor is the smart
        // search modder filter set after it.
        private ProfileDisplay? _catalogueProfile;
        /// <summary>
        /// Set by SetGameplayRecipeContext; while it is null, saves skip recipe validation.
        /// </summary>
        private GameplayRecipeEditorContext? _gameplayRecipeContext;

        // Properties
        private Preset _editingPreset = new Preset();
        /// <summary>
        /// The preset object is edited in place: the name, description and curator properties read
        /// and write it directly, and saves copy the row list into its Options. Setting it raises
        /// only this property, so the load methods raise the other three themselves.
        /// </summary>
        public Preset EditingPreset
        {
            get => _editingPreset;
            set => this.RaiseAndSetIfChanged(ref _editingPreset, value);
        }

        /// <summary>
        /// Name the preset had when it was loaded. SavePresetAsync compares against it, ignoring
        /// case, to tell an overwrite from a rename, and builds the old file path from it.
        /// </summary>
        private string _originalPresetName = string.Empty;

        private string _gameplayValidationErrorMessage = string.Empty;

        private string _dialogTitle = "Edit Preset";
        public string DialogTitle
        {
            get => _dialogTitle;
            set => this.RaiseAndSetIfChanged(ref _dialogTitle, value);
        }

        /// <summary>
        /// Passes straight through to EditingPreset.Name; saves trim it and refuse a blank name.
        /// </summary>
        public string PresetName
        {
            get => EditingPreset.Name;
            set
            {
                if (EditingPreset.Name != value)
                {
                    EditingPreset.Name = value;
                    this.RaisePropertyChanged(nameof(PresetName));
                }
            }
        }

        public string PresetDescription
        {
            get => EditingPreset.Description;
            set
            {
                if (EditingPreset.Description != value)
                {
                    EditingPreset.Description = value;
                    this.RaisePropertyChanged(nameof(PresetDescription));
                }
            }
        }

        public string PresetCurator
        {
            get => EditingPreset.Curator;
            set
            {
                if (EditingPreset.Curator != value)
                {
                    EditingPreset.Curator = value;
                    this.RaisePropertyChanged(nameof(PresetCurator));
                }
            }
        }

        /// <summary>
        /// Matched against catalogue entry names and tags; the filter sees a change only after 200
        /// ms with no further typing.
        /// </summary>
        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }

        private ProfileDisplay? _selectedProfile;
        /// <summary>
        /// Chosen in Mod(s) Source. Once a change has held for 100 ms, that profile's catalogue
        /// loads, unless it is already _catalogueProfile.
        /// </summary>
        public ProfileDisplay? SelectedProfile
        {
            get => _selectedProfile;
            set => this.RaiseAndSetIfChanged(ref _selectedProfile, value);
        }

        public ObservableCollection<ProfileDisplay> AvailableProfiles { get; } = new ObservableCollection<ProfileDisplay>();
        /// <summary>
        /// The selected profile's full catalogue, replaced by every catalogue load.
        /// </summary>
        public ObservableCollection<ModOption> AvailableModOptions { get; } = new ObservableCollection<ModOption>();
        /// <summary>
        /// The entries the catalogue list shows; only UpdateFilteredAvailableOptions rebuilds it.
        /// </summary>
        public ObservableCollection<ModOption> FilteredAvailableOptions { get; } = new ObservableCollection<ModOption>();
        
        private ObservableCollection<ModOptionViewModel> _currentPresetOptions = new ObservableCollection<ModOptionViewModel>(); // Mods in the current preset
        public ObservableCollection<ModOptionViewModel> CurrentPresetOptions
        {
            get => _currentPresetOptions;
            set => this.RaiseAndSetIfChanged(ref _currentPresetOptions, value);
        }

        /// <summary>
        /// AddOptionCommand is enabled while this selection holds any item, and empties it after
        /// adding.
        /// </summary>
        public ObservableCollection<object> SelectedAvailableOptionsFromListBox { get; } = new ObservableCollection<object>(); // For ListBox.SelectedItems
        
        private ObservableCollection<object> _selectedItemsFromListBox = new ObservableCollection<object>(); // For the main mod list ListBox.SelectedItems
        /// <summary>
        /// Its Count controls whether the remove and move commands are enabled, and it drives
        /// UpdateSelectedNotFoundMod.
        /// </summary>
        public ObservableCollection<object> SelectedItemsFromListBox
        {
            get => _selectedItemsFromListBox;
            set => this.RaiseAndSetIfChanged(ref _selectedItemsFromListBox, value);
        }

        private ModOption? _selectedAvailableOption;
        public ModOption? SelectedAvailableOption
        {
            get => _selectedAvailableOption;
            set 
            {
                this.RaiseAndSetIfChanged(ref _selectedAvailableOption, value);
                // Notify that the Smart Search button visibility might have changed
                this.RaisePropertyChanged(nameof(IsSmartSearchButtonVisible));
            }
        }

        private bool _isAvailableOptionsDetailsPanelVisible;
        public bool IsAvailableOptionsDetailsPanelVisible
        {
            get => _isAvailableOptionsDetailsPanelVisible;
            set => this.RaiseAndSetIfChanged(ref _isAvailableOptionsDetailsPanelVisible, value);
        }

        private bool _isAvailableOptionsDetailsPanelExpanded;
        public bool IsAvailableOptionsDetailsPanelExpanded
        {
            get => _isAvailableOptionsDetailsPanelExpanded;
            set => this.RaiseAndSetIfChanged(ref _isAvailableOptionsDetailsPanelExpanded, value);
        }

        private ModOptionViewModel? _selectedNotFoundMod;
        /// <summary>
        /// Set only while exactly one preset row is selected and that row's mod has status
        /// NotFound; smart search and replacement act on this row.
        /// </summary>
        public ModOptionViewModel? SelectedNotFoundMod
        {
            get => _selectedNotFoundMod;
            set => this.RaiseAndSetIfChanged(ref _selectedNotFoundMod, value);
        }

        // Smart Search related properties
        public bool IsSmartSearchButtonVisible =>
            SelectedNotFoundMod?.Mod.Status == ModStatus.NotFound && // Only show for NotFound mods
            SelectedAvailableOption?.Separator != true; // Don't show for separators

        private bool _isSmartSearchActive;
        /// <summary>
        /// True for the duration of ExecuteSmartSearchAsync; a manual search text change also sets
        /// it back to false.
        /// </summary>
        public bool IsSmartSearchActive
        {
            get => _isSmartSearchActive;
            set => this.RaiseAndSetIfChanged(ref _isSmartSearchActive, value);
        }

        /// <summary>
        /// Raised around smart search's own SearchText writes. The manual-change subscription
        /// checks it so that those writes are not treated as user edits that clear the smart search
        /// state.
        /// </summary>
        private bool _isSmartSearchUpdatingText;

        /// <summary>
        /// Modder whose entries smart search found in the catalogue; UpdateFilteredAvailableOptions
        /// limits results to that modder when any of them match. ClearSmartSearchContext resets it,
        /// and so does every catalogue load.
        /// </summary>
        private string? _smartSearchModderFilter;

        private string _smartSearchStatusMessage = string.Empty;
        public string SmartSearchStatusMessage
        {
            get => _smartSearchStatusMessage;
            set => this.RaiseAndSetIfChanged(ref _smartSearchStatusMessage, value);
        }

        public string GameplayValidationErrorMessage
        {
            get => _gameplayValidationErrorMessage;
            private set
            {
                // HasGameplayValidationError is derived from this message, so its change is raised
                // here as well.
                this.RaiseAndSetIfChanged(ref _gameplayValidationErrorMessage, value);
                this.RaisePropertyChanged(nameof(HasGameplayValidationError));
            }
        }

        public bool HasGameplayValidationError => !string.IsNullOrWhiteSpace(GameplayValidationErrorMessage);

        private string _separatorLabel = string.Empty;
        /// <summary>
        /// The label ApplySeparatorLabelCommand writes as the Tag of the selected separator rows.
        /// </summary>
        public string SeparatorLabel
        {
            get => _separatorLabel;
            set => this.RaiseAndSetIfChanged(ref _separatorLabel, value);
        }

        // Commands
        public ReactiveCommand<Unit, Preset> SaveCommand { get; }
        public ReactiveCommand<Unit, Preset> SaveAsCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        public ReactiveCommand<Unit, Unit> AddOptionCommand { get; } // From available to current preset
        public ReactiveCommand<Unit, Unit> AddNativeSeparatorCommand { get; }
        public ReactiveCommand<Unit, Unit> RemoveOptionCommand { get; } // From current preset
        public ReactiveCommand<Unit, Unit> ClearSearchTextCommand { get; private set; }
        public ReactiveCommand<Unit, Unit> SmartSearchCommand { get; }
        public ReactiveCommand<Unit, Unit> ReplaceModCommand { get; }
        /// <summary>
        /// Typed as ICommand so the view's Execute(null) runs it at once; a ReactiveCommand's own
        /// Execute does nothing until its observable is subscribed.
        /// </summary>
        public System.Windows.Input.ICommand ApplySeparatorLabelCommand { get; }

        private ReactiveCommand<(ModOptionViewModel DraggedItem, int TargetIndex), Unit>? _moveOptionCommand;
        /// <summary>
        /// Created on first read and cached. TargetIndex is a drop position in the list as it was
        /// before the move, which is what MoveOption expects.
        /// </summary>
        public ReactiveCommand<(ModOptionViewModel DraggedItem, int TargetIndex), Unit> MoveOptionCommand =>
            _moveOptionCommand ??= ReactiveCommand.Create<(ModOptionViewModel, int)>(
                x => MoveOption(x.Item1, x.Item2));

        public ReactiveCommand<Unit, Unit> MoveOptionUpCommand { get; }
        public ReactiveCommand<Unit, Unit> MoveOptionDownCommand { get; }

        /// <summary>
        /// Its handler receives the saved preset, or null after a cancel or a failed save, and
        /// closes the dialog.
        /// </summary>
        public Interaction<Preset, Unit> CloseDialogInteraction { get; } = new Interaction<Preset, Unit>();

        // Constructor
        public EditPresetViewModel(
            ILogger<EditPresetViewModel> logger,
            IProfileService profileService,
            IPresetLibraryService presetLibraryService,
            IPathService pathService,
            IFileSystemService fileSystemService,
            ISmartSearchService smartSearchService,
            IGameplayRecipeResolver? gameplayRecipeResolver = null,
            IGameplayRecipeValidator? gameplayRecipeValidator = null)
        {
            _logger = logger;
            _profileService = profileService;
            _presetLibraryService = presetLibraryService;
            _pathService = pathService;
            _fileSystemService = fileSystemService;
            _smartSearchService = smartSearchService;
            _gameplayRecipeEditorGuard = gameplayRecipeResolver != null && gameplayRecipeValidator != null
                ? new GameplayRecipeEditorGuard(gameplayRecipeResolver, gameplayRecipeValidator)
                : null;
            DialogTitle = "Edit Preset";

            // --- Initialize Commands with proper signatures ---
            SaveCommand = ReactiveCommand.CreateFromTask(SavePresetAsync);
            SaveAsCommand = ReactiveCommand.CreateFromTask(SaveAsPresetAsync);
            // Handling the interaction with null closes the dialog without a preset, the same way
            // the save paths do when they fail.
            CancelCommand = ReactiveCommand.CreateFromTask(async () => {
                await CloseDialogInteraction.Handle(null!);
            });

            var isSearchTextValid = this.WhenAnyValue(x => x.SearchText)
                .Select(text => !string.IsNullOrEmpty(text));
            // Enabled only while SearchText is not empty.
            ClearSearchTextCommand = ReactiveCommand.Create(() => {
                SearchText = string.Empty;
            }, isSearchTextValid);

            AddNativeSeparatorCommand = ReactiveCommand.Create(AddNativeSeparatorToPreset);
            ApplySeparatorLabelCommand = ReactiveCommand.Create(ApplySeparatorLabel);

            // Smart search commands
            var notFoundModObservable = this.WhenAnyValue(x => x.SelectedNotFoundMod)
                .Select(selectedMod => selectedMod?.Mod.Status == ModStatus.NotFound);
            // Enabled while SelectedNotFoundMod's mod has status NotFound.
            SmartSearchCommand = ReactiveCommand.CreateFromTask(ExecuteSmartSearchAsync, notFoundModObservable);

            // Add a wrapper observable to ensure only valid replacements are enabled
            var replaceModObservable = this.WhenAnyValue(
                x => x.SelectedNotFoundMod,
                x => x.SelectedAvailableOption)
                .Select(values => 
                    values.Item1?.Mod.Status == ModStatus.NotFound && 
                    values.Item2 != null && 
                    !values.Item2.Separator);
                
            // Enabled only when a NotFound row and a catalogue option that is not a separator are
            // both selected.
            ReplaceModCommand = ReactiveCommand.Create(ExecuteReplaceMod, replaceModObservable);

            // WhenAnyValue on Count follows the collection's own Count change notices, so
            // selecting or deselecting catalogue items re-evaluates this.
            var canAddOption = this.WhenAnyValue(x => x.SelectedAvailableOptionsFromListBox.Count)
                .Select(count => count > 0);
            AddOptionCommand = ReactiveCommand.Create(() =>
            {
                // Only ModOption items are taken, because the selection list is typed as object
                // for the ListBox binding.
                var itemsToAdd = SelectedAvailableOptionsFromListBox.OfType<ModOption>().ToList();
                if (itemsToAdd.Any())
                {
                    int insertionIndex = GetPresetInsertionIndex();
                    // Separators are left out of this set, so any number of them can be added,
                    // while a mod name already in the preset is skipped. Each name that is added
                    // joins the set, so a name picked twice is inserted only once.
                    var existingModNames = new HashSet<string>(
                        CurrentPresetOptions.Where(opt => !opt.IsSeparator).Select(opt => opt.Name));
                    
                    bool changed = false;
                    foreach (var opt in itemsToAdd)
                    {
                        if (opt.Separator || !existingModNames.Contains(opt.Name))
                        {
                            // The catalogue entry is copied, so the preset row holds its own
                            // ModOption rather than the catalogue's.
                            var newPresetOption = CreatePresetOptionCopy(opt);
                            CurrentPresetOptions.Insert(insertionIndex, new ModOptionViewModel(newPresetOption));
                            // Incrementing the index keeps the inserted items together and in
                            // selection order. Example: with the row at index 2 selected, two
                            // picks go to 3 and 4.
                            insertionIndex++;
                            existingModNames.Add(opt.Name);
                            changed = true;
                        }
                    }
                    
                    if (changed)
                    {
                        UpdatePriorityNumbers();
                        // The refilter runs at once so the added mods leave the catalogue list;
                        // the collection-changed subscription also triggers one.
                        UpdateFilteredAvailableOptions();
                    }
                    
                    // The catalogue selection is emptied even when nothing was added, for example
                    // when every pick was already in the preset.
                    SelectedAvailableOptionsFromListBox.Clear();
                }
            }, canAddOption);

            var canRemoveOption = this.WhenAnyValue(x => x.SelectedItemsFromListBox.Count)
                .Select(count => count > 0);
            RemoveOptionCommand = ReactiveCommand.Create(() => {
                var selectedVMsToRemove = SelectedItemsFromListBox?.OfType<ModOptionViewModel>().ToList();
                if (selectedVMsToRemove != null && selectedVMsToRemove.Any())
                {
                    foreach (var itemToRemove in selectedVMsToRemove)
                    {
                         // Each removal changes CurrentPresetOptions, whose CollectionChanged
                         // feeds the merged refilter subscription, so removed mods return to the
                         // catalogue list without a direct call here.
                         CurrentPresetOptions.Remove(itemToRemove);
                    }
                    UpdatePriorityNumbers();
                }
            }, canRemoveOption);

            // Re-evaluated whenever the selection count or the row count changes. It reads the
            // live selection and is true only when the topmost selected row, by list position, is
            // not at index 0.
            var canMoveUp = this.WhenAnyValue(
                x => x.SelectedItemsFromListBox.Count,
                x => x.CurrentPresetOptions.Count
            ).Select(counts => {
                var currentSelectedVMsOnMoveUpCheck = SelectedItemsFromListBox?.OfType<ModOptionViewModel>().ToList();

                if (currentSelectedVMsOnMoveUpCheck != null && currentSelectedVMsOnMoveUpCheck.Any() && CurrentPresetOptions.Any())
                {
                    // A selected item that is no longer in the list gets index -1 and sorts first;
                    // the Contains check below then makes the result false.
                    var sortedSelectionByDisplayOrder = currentSelectedVMsOnMoveUpCheck.OrderBy(vm => CurrentPresetOptions.IndexOf(vm)).ToList();
                    if (sortedSelectionByDisplayOrder.Any())
                    {
                        var firstItemInBlock = sortedSelectionByDisplayOrder.First();
                        if (CurrentPresetOptions.Contains(firstItemInBlock))
                        {
                            return CurrentPresetOptions.IndexOf(firstItemInBlock) > 0;
                        }
                    }
                }
                return false;
            });
            // Moves the selected rows as one block in front of the row just above the topmost of
            // them, closing any gaps. Example: in a,b,c,d,e,f with c and d selected, the list
            // becomes a,c,d,b,e,f; with b and d selected in a,b,c,d,e it becomes b,d,a,c,e.
            MoveOptionUpCommand = ReactiveCommand.Create(() => {
                var currentSelectedVMsOnMoveUpExec = SelectedItemsFromListBox?.OfType<ModOptionViewModel>().ToList();
                if (currentSelectedVMsOnMoveUpExec == null || !currentSelectedVMsOnMoveUpExec.Any()) return;
    
                // A copy of the selection is taken before MoveOptions runs, so the same rows can
                // be selected again afterwards.
                var originalSelectionVMs = currentSelectedVMsOnMoveUpExec.ToList();
                var selectionToMove = currentSelectedVMsOnMoveUpExec.Where(vm => CurrentPresetOptions.Contains(vm)).OrderBy(vm => CurrentPresetOptions.IndexOf(vm)).ToList();
    
                if (!selectionToMove.Any()) {
                    return;
                }
    
                if (!selectionToMove.All(item => CurrentPresetOptions.Contains(item))) {
                    return;
                }
    
                var firstItemOriginalIndex = CurrentPresetOptions.IndexOf(selectionToMove.First());
                // The canMoveUp observable already ensures firstItemOriginalIndex > 0 and items are selectable
                // So, if we are in this execute block, firstItemOriginalIndex > 0 should be true.
    
                if (firstItemOriginalIndex > 0) {
                    MoveOptions(new List<ModOptionViewModel>(selectionToMove), firstItemOriginalIndex - 1);
                    // Selects the moved rows again with reactive updates suppressed, so the Count
                    // changes during the rebuild do not clear SelectedNotFoundMod.
                    SafelyUpdateSelectedItems(originalSelectionVMs);
                }
            }, canMoveUp);

            // Mirror of canMoveUp: true only when the lowest selected row is not the last row.
            var canMoveDown = this.WhenAnyValue(
                x => x.SelectedItemsFromListBox.Count,
                x => x.CurrentPresetOptions.Count
            ).Select(counts => { 
                var currentSelectedVMsOnMoveDownCheck = SelectedItemsFromListBox?.OfType<ModOptionViewModel>().ToList();

                if (currentSelectedVMsOnMoveDownCheck != null && currentSelectedVMsOnMoveDownCheck.Any() && CurrentPresetOptions.Any())
                {
                    var sortedSelectionByDisplayOrder = currentSelectedVMsOnMoveDownCheck.OrderBy(vm => CurrentPresetOptions.IndexOf(vm)).ToList();
                    if (sortedSelectionByDisplayOrder.Any())
                    {
                        var lastItemInBlock = sortedSelectionByDisplayOrder.Last(); 
                         if (CurrentPresetOptions.Contains(lastItemInBlock))
                        {
                            return CurrentPresetOptions.IndexOf(lastItemInBlock) < CurrentPresetOptions.Count - 1;
                        }
                    }
                }
                return false;
            });
            // Moves the selected rows as one block to just after the row below the lowest of them,
            // closing any gaps in the selection.
            MoveOptionDownCommand = ReactiveCommand.Create(() => {
                var currentSelectedVMsOnMoveDownExec = SelectedItemsFromListBox?.OfType<ModOptionViewModel>().ToList();
                if (currentSelectedVMsOnMoveDownExec == null || !currentSelectedVMsOnMoveDownExec.Any()) return;
    
                var originalSelectionVMs = currentSelectedVMsOnMoveDownExec.ToList();
                var selectionToMove = currentSelectedVMsOnMoveDownExec.Where(vm => CurrentPresetOptions.Contains(vm)).OrderBy(vm => CurrentPresetOptions.IndexOf(vm)).ToList();
    
                if (!selectionToMove.Any()) {
                    return;
                }
    
                if (!selectionToMove.All(item => CurrentPresetOptions.Contains(item))) {
                    return;
                }
    
                var lastItemOriginalIndex = CurrentPresetOptions.IndexOf(selectionToMove.Last());

                if (lastItemOriginalIndex < CurrentPresetOptions.Count - 1) {
                    // MoveOptions takes a drop index counted before removal, and the slot after
                    // the row below the block is last+2. Example: with c and d at 2 and 3 in a..f,
                    // the target is 5; after both are removed, 5-2=3, so the list becomes
                    // a,b,e,c,d,f.
                    int targetDropIndexInOriginalList = lastItemOriginalIndex + 2;
                    MoveOptions(new List<ModOptionViewModel>(selectionToMove), targetDropIndexInOriginalList);
                    SafelyUpdateSelectedItems(originalSelectionVMs);
                }
            }, canMoveDown);
            
            // --- Setup Reactive Subscriptions ---
            // Throttle search text changes
            var throttledSearchText = this.WhenAnyValue(x => x.SearchText)
                .Throttle(TimeSpan.FromMilliseconds(200), RxApp.MainThreadScheduler)
                .DistinctUntilChanged();

            // Throttle profile selection changes
            var throttledProfileChanges = this.WhenAnyValue(x => x.SelectedProfile)
                .DistinctUntilChanged()
                .Throttle(TimeSpan.FromMilliseconds(100), RxApp.MainThreadScheduler);

            // Create observable for collection changes
            var availableOptionsCollectionChanged = Observable
                .FromEventPattern<NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                    h => AvailableModOptions.CollectionChanged += h,
                    h => AvailableModOptions.CollectionChanged -= h)
                .Select(_ => Unit.Default)
                .StartWith(Unit.Default);

            // Like the throttled SearchText and SelectedProfile streams above, these
            // collection-change streams feed one merged subscription. StartWith makes each emit
            // once when subscribed, so the filtered list is built during construction.
            var currentOptionsCollectionChanged = Observable
                .FromEventPattern<NotifyCollectionChangedEventHandler, System.Collections.Specialized.NotifyCollectionChangedEventArgs>(
                    h => CurrentPresetOptions.CollectionChanged += h,
                    h => CurrentPresetOptions.CollectionChanged -= h)
                .Select(_ => Unit.Default)
                .StartWith(Unit.Default);

            // Merge relevant triggers with proper subscription handler
            Observable.Merge(
                throttledSearchText.Select(_ => Unit.Default),
                throttledProfileChanges.Where(profile => profile != _catalogueProfile).SelectMany(_ => Observable.FromAsync(LoadModOptionsForSelectedProfileAsync)).Select(_ => Unit.Default),
                availableOptionsCollectionChanged,
                currentOptionsCollectionChanged
            )
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => {
                // Runs after each trigger: SearchText unchanged for 200 ms; a SelectedProfile
                // change held for 100 ms, once its catalogue load finishes (a profile that matches
                // _catalogueProfile skips the load entirely); or any change to either collection.
                // It does nothing while updates are suppressed or after disposal.
                try
                {
                    if (!_suppressReactiveUpdates && !_disposed)
                    {
                        UpdateFilteredAvailableOptions();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, here and in the other subscriptions
                    // below.
                    _logger.LogError(ex, "Error in reactive subscription for UpdateFilteredAvailableOptions");
                }
            })
            .DisposeWith(_disposables);

            // Subscribe specifically for SelectedItemsFromListBox changes
            this.WhenAnyValue(x => x.SelectedItemsFromListBox.Count)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => {
                    try
                    {
                        if (!_suppressReactiveUpdates && !_disposed)
                        {
                            // Runs when the number of selected preset rows changes, which keeps
                            // SelectedNotFoundMod current, along with the enabled state of the
                            // smart search and replace commands.
                            UpdateSelectedNotFoundMod();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in reactive subscription for UpdateSelectedNotFoundMod");
                    }
                })
                .DisposeWith(_disposables);

            // Subscribe to changes in both SelectedNotFoundMod and SelectedAvailableOption
            this.WhenAnyValue(x => x.SelectedNotFoundMod, x => x.SelectedAvailableOption)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => {
                    try
                    {
                        // IsSmartSearchButtonVisible is computed, so it is announced again
                        // whenever either of its inputs changes.
                        if (!_disposed)
                        {
                            // Raise notification that IsSmartSearchButtonVisible may have changed
                            this.RaisePropertyChanged(nameof(IsSmartSearchButtonVisible));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in reactive subscription for IsSmartSearchButtonVisible");
                    }
                })
                .DisposeWith(_disposables);

            // Add a subscription to reset smart search state when search text is manually changed
            this.WhenAnyValue(x => x.SearchText)
                .Skip(1) // Skip initial value
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(newSearchText => {
                    try
                    {
                        // Skip(1) drops the value WhenAnyValue emits on subscription, so only
                        // later edits count. A write made by smart search itself, marked by
                        // _isSmartSearchUpdatingText, is ignored; any other change made while
                        // smart search state exists clears that state.
                        if (!_disposed && !_isSmartSearchUpdatingText)
                        {
                            // If a selected not found mod is active and the search text doesn't match what smart search set,
                            // it means the user has manually changed the search text
                            if (IsSmartSearchActive || SelectedNotFoundMod != null || !string.IsNullOrEmpty(_smartSearchModderFilter) || !string.IsNullOrEmpty(SmartSearchStatusMessage))
                            {
                                _logger.LogDebug("Manual search text change detected. Clearing smart search state.");
                                IsSmartSearchActive = false;
                                SelectedNotFoundMod = null;
                                ClearSmartSearchContext();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in reactive subscription for manual search text changes");
                    }
                })
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Clears any message left by an earlier recipe check, so none is shown until the next
        /// save.
        /// </summary>
        public void SetGameplayRecipeContext(GameplayRecipeEditorContext context)
        {
            _gameplayRecipeContext = context;
            GameplayValidationErrorMessage = string.Empty;
        }

        /// <summary>
        /// Returns true when saving may go ahead: always when there is no recipe context, otherwise
        /// only when the guard exists and reports the edited preset valid. Every failure sets
        /// GameplayValidationErrorMessage instead of throwing, and the message is cleared at the
        /// start of each call.
        /// </summary>
        internal async Task<bool> ValidateGameplayRecipeBeforeSaveAsync(CancellationToken cancellationToken = default)
        {
            GameplayValidationErrorMessage = string.Empty;

            if (_gameplayRecipeContext == null)
            {
                // A preset edited without a gameplay recipe context is saved without any check.
                return true;
            }

            if (_gameplayRecipeEditorGuard == null)
            {
                GameplayValidationErrorMessage = "Recipe validation is unavailable. Reopen the gameplay builder.";
                // A context that cannot be checked blocks the save rather than letting it through.
                return false;
            }

            try
            {
                var result = await _gameplayRecipeEditorGuard.ValidateAsync(
                    EditingPreset,
                    _gameplayRecipeContext,
                    cancellationToken);

                if (!result.IsValid)
                {
                    GameplayValidationErrorMessage = $"Recipe check: {result.ErrorMessage}";
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Reached only when the caller's token asked for cancellation; any other
                // OperationCanceledException falls to the general catch below.
                GameplayValidationErrorMessage = "Recipe check was canceled. Try Save again.";
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure blocks the save with a general message; the details go only to
                // the log.
                _logger.LogWarning(ex, "Gameplay recipe validation failed before preset save.");
                GameplayValidationErrorMessage = "Recipe check could not complete. Reopen the gameplay builder.";
                return false;
            }
        }

        /// <summary>
        /// Returns the saved preset, or null when the name is blank, recipe validation fails or
        /// saving throws. Only the throwing case closes the dialog with null; the other two return
        /// without closing it.
        /// </summary>
        private async Task<Preset?> SavePresetAsync()
        {
            // Update EditingPreset.Options from the current state of CurrentPresetOptions
            EditingPreset.Options = CurrentPresetOptions.Select(vm => vm.Mod).ToList();

            // Ensure PresetName itself is updated on EditingPreset
            string newPresetName = PresetName?.Trim() ?? string.Empty; // Ensure we work with trimmed name for checks
            // A blank or whitespace name stops the save before any file is written, although the
            // rows have already been copied into EditingPreset.Options.
            if (string.IsNullOrWhiteSpace(newPresetName))
            {
                _logger.LogWarning("Preset name is empty. Save cannot proceed.");
                return null; 
            }
            // The trimmed name is written back, so the saved preset carries it.
            EditingPreset.Name = newPresetName; // Explicitly set name on the preset object before saving

            // Validation runs after Options and Name are updated, because the guard checks
            // EditingPreset as it will be saved.
            if (!await ValidateGameplayRecipeBeforeSaveAsync())
            {
                return null;
            }

            try
            {
                // If the name hasn't changed compared to the original name, we should just overwrite the original file.
                if (!string.Equals(newPresetName, _originalPresetName, StringComparison.OrdinalIgnoreCase))
                {
                    // Reached when the new name differs from the loaded one by more than letter
                    // case. Example: 'Career' to 'career' takes the overwrite branch below and
                    // keeps the old file name, while 'Career' to 'Career 2' is a rename.
                    var presetFileName = StringExtensions.ToSafeFileName(newPresetName) + ".json";
                    var newPath = Path.Combine(_pathService.PresetsDir, presetFileName);
                    var originalPath = Path.Combine(_pathService.PresetsDir, StringExtensions.ToSafeFileName(_originalPresetName) + ".json");

                    var newNamePresetExists = await _fileSystemService.FileExistsAsync(newPath);
                    // If another preset already uses the new file name, a (V n) suffix is added
                    // instead of overwriting that file. Example: renaming to 'Pack' while
                    // Pack.json exists saves as 'Pack (V1)' if that name is free.
                    if (newNamePresetExists)
                    {
                        // Generate a versioned name
                        var versionedName = await GenerateVersionedPresetName(newPresetName);
                        EditingPreset.Name = versionedName;
                        // EditingPreset.Name was changed directly, so the bound name field is told
                        // to refresh.
                        this.RaisePropertyChanged(nameof(PresetName)); // Update UI

                        await _presetLibraryService.SavePresetAsync(EditingPreset, StringExtensions.ToSafeFileName(versionedName)); // Save with new name

                        // Delete the original file if it exists
                        var originalFileExists = await _fileSystemService.FileExistsAsync(originalPath);
                        // The old file is deleted only after the new one has been saved, so a
                        // failed save leaves it in place.
                        if (originalFileExists) 
                        {
                           await _fileSystemService.DeleteFileAsync(originalPath);
                            _logger.LogInformation("Deleted old preset file during versioned save: {OldPresetPath}", originalPath);
                        }
                        // Recipe bindings move from the old safe file name to the new one; a
                        // failure here is only logged, so the rename still counts as saved.
                        await CleanupRenamedRecipeBindingsAsync(
                            StringExtensions.ToSafeFileName(_originalPresetName),
                            StringExtensions.ToSafeFileName(versionedName));
                        _logger.LogInformation($"Preset renamed from '{_originalPresetName}' to '{EditingPreset.Name}' with versioning and saved successfully.");
                    }
                    else // New name doesn't exist, so it's a clean rename.
                    {
                        // Plain rename: the preset is saved under the new file name, then the old
                        // file and the recipe bindings are handled as in the versioned case.
                        await _presetLibraryService.SavePresetAsync(EditingPreset, StringExtensions.ToSafeFileName(newPresetName));
                        
                        var originalFileExists = await _fileSystemService.FileExistsAsync(originalPath);
                        if (originalFileExists)
                        {
                           await _fileSystemService.DeleteFileAsync(originalPath);
                            _logger.LogInformation("Deleted old preset file: {OldPresetPath}", originalPath);
                        }
                        await CleanupRenamedRecipeBindingsAsync(
                            StringExtensions.ToSafeFileName(_originalPresetName),
                            StringExtensions.ToSafeFileName(newPresetName));
                        _logger.LogInformation($"Preset renamed from '{_originalPresetName}' to '{EditingPreset.Name}' and saved successfully.");
                    }
                }
                else
                {
                    // Same name apart from case: the file named after the original name is
                    // overwritten, so a change of case alone keeps the old file name.
                    await _presetLibraryService.SavePresetAsync(EditingPreset, StringExtensions.ToSafeFileName(_originalPresetName));
                    _logger.LogInformation($"Preset '{EditingPreset.Name}' saved successfully (overwritten).");
                }
                
                // The saved preset goes back through the interaction, which closes the dialog; the
                // same object is also the command's result.
                await CloseDialogInteraction.Handle(EditingPreset);
                return EditingPreset;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving preset.");
                // If the failure came after the preset was saved, for example while deleting the
                // old file, the new file stays on disk.
                await CloseDialogInteraction.Handle(null!); // Close on error, returning null
                return null;
            }
        }

        /// <summary>
        /// Catches a failure of RenameRecipeBindingsAsync and logs it as a warning, so it does not
        /// reach the save's catch, which would close the dialog with null after the preset file was
        /// already written.
        /// </summary>
        private async Task CleanupRenamedRecipeBindingsAsync(string oldPresetName, string newPresetName)
        {
            try
            {
                await _presetLibraryService.RenameRecipeBindingsAsync(oldPresetName, newPresetName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Could not clean old recipe bindings after renaming {OldPresetName} to {NewPresetName}.",
                    oldPresetName,
                    newPresetName);
            }
        }

        /// <summary>
        /// Works like SavePresetAsync but never deletes or renames the original file and ignores
        /// _originalPresetName: the preset is written under the entered name, with a version suffix
        /// if that file already exists.
        /// </summary>
        private async Task<Preset?> SaveAsPresetAsync()
        {
            EditingPreset.Options = CurrentPresetOptions.Select(vm => vm.Mod).ToList();

            string presetNameToSave = PresetName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(presetNameToSave))
            {
                _logger.LogWarning("Preset name is empty. Save As cannot proceed.");
                return null;
            }
            EditingPreset.Name = presetNameToSave;

            if (!await ValidateGameplayRecipeBeforeSaveAsync())
            {
                return null;
            }

            try
            {
                string safeSaveAsName = StringExtensions.ToSafeFileName(presetNameToSave);
                string saveAsFilePath = Path.Combine(_pathService.PresetsDir, safeSaveAsName + ".json");

                bool fileExists = await _fileSystemService.FileExistsAsync(saveAsFilePath);

                // Save As never overwrites an existing file of the same name; it adds a version
                // suffix instead and shows the new name in the name field.
                if (fileExists)
                {
                    // If saving as a name that exists, apply versioning
                    string versionedName = await GenerateVersionedPresetName(presetNameToSave);
                    EditingPreset.Name = versionedName;
                    this.RaisePropertyChanged(nameof(PresetName)); // Update UI

                    await _presetLibraryService.SavePresetAsync(EditingPreset, StringExtensions.ToSafeFileName(versionedName));
                }
                else
                {
                    await _presetLibraryService.SavePresetAsync(EditingPreset, safeSaveAsName);
                }

                _logger.LogInformation($"Preset '{EditingPreset.Name}' saved as new preset successfully.");

                await CloseDialogInteraction.Handle(EditingPreset);
                return EditingPreset;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving preset as new preset.");
                await CloseDialogInteraction.Handle(null!); // Close on error, returning null
                return null;
            }
        }

        /// <summary>
        /// Builds a '(V n)' name whose file does not exist yet. A trailing '(V n)' on baseName is
        /// stripped and counting starts at n+1, otherwise at 1; each candidate's safe file name is
        /// checked in the presets folder until one is free.
        /// </summary>
        private async Task<string> GenerateVersionedPresetName(string baseName)
        {
            int version = 0;
            // The lazy first group takes the shortest text that can be followed by an optional '
            // (V digits)' and the end of the string, so 'Pack (V2)' splits into 'Pack' and 2, and
            // for 'Pack' group 2 does not match.
            var existingVersionMatch = Regex.Match(baseName, @"^(.*?)(?:\s*\(V(\d+)\))?$");
            if (existingVersionMatch.Success)
            {
                baseName = existingVersionMatch.Groups[1].Value.Trim();
                if (existingVersionMatch.Groups[2].Success)
                {
                    // Example: 'Pack (V2)' starts counting at 3, so 'Pack (V2)' itself is not
                    // tried again.
                    version = int.Parse(existingVersionMatch.Groups[2].Value) + 1;
                }
                else
                {
                    version = 1; // Start from V1 if no version number found
                }
            }
            else
            {
                 version = 1; // Should not happen with the regex, but as a fallback
            }

            string versionedName;
            string versionedNameWithExtension;
            string versionedNamePath;
            bool exists;

            do
            {
                versionedName = $"{baseName} (V{version})";
                versionedNameWithExtension = StringExtensions.ToSafeFileName(versionedName) + ".json";
                versionedNamePath = Path.Combine(_pathService.PresetsDir, versionedNameWithExtension);
                exists = await _fileSystemService.FileExistsAsync(versionedNamePath);
                version++;
            } while (exists); // Continue until an unused name is found

            // The loop increments after each test, so when it stops, version is one past the free
            // number. Example: if V3 is free, version is 4 when the loop exits and goes back to 3
            // here.
            version--; // Revert the last increment as it was the first unused version

            return $"{baseName} (V{version})";
        }

        /// <summary>
        /// Keeps SelectedNotFoundMod in step with the preset list's selection. When exactly one row
        /// is selected and its status is NotFound, that row becomes SelectedNotFoundMod; an empty
        /// or multi-row selection, or one of any other status, clears it together with the modder
        /// filter and the status message.
        /// </summary>
        private void UpdateSelectedNotFoundMod()
        {
            var currentSelectedVMsForNotFoundMod = SelectedItemsFromListBox?.OfType<ModOptionViewModel>().ToList();
            if (currentSelectedVMsForNotFoundMod != null && currentSelectedVMsForNotFoundMod.Count == 1 && currentSelectedVMsForNotFoundMod[0].Mod.Status == ModStatus.NotFound)
            {
                SelectedNotFoundMod = currentSelectedVMsForNotFoundMod[0];
            }
            else
            {
                SelectedNotFoundMod = null;
                ClearSmartSearchContext();
            }
        }

        /// <summary>
        /// Fills SearchText with the smart search service's best term for the not-found row's name
        /// and, where possible, preselects a catalogue option as the replacement. With a recorded
        /// modder it first switches to that modder's profile and narrows the candidates to their
        /// entries; without a modder, or without entries for one, it searches the whole catalogue
        /// and leaves a hint in SmartSearchStatusMessage.
        /// </summary>
        private async Task ExecuteSmartSearchAsync()
        {
            if (SelectedNotFoundMod?.Mod.Status != ModStatus.NotFound)
            {
                _logger.LogWarning("ExecuteSmartSearchAsync called but no valid not-found mod is selected");
                return;
            }

            try
            {
                IsSmartSearchActive = true;
                // Clears any filter and message left by an earlier run before new ones are set.
                ClearSmartSearchContext();
                _logger.LogInformation("Starting smart search for mod: {ModName}", SelectedNotFoundMod.Name);

                List<ModOption> optionsForSearch = AvailableModOptions.ToList();
                var modder = SelectedNotFoundMod.Mod.Modder;

                if (string.IsNullOrWhiteSpace(modder))
                {
                    SmartSearchStatusMessage = "No modder recorded. If the mod isn't found, pick the mod's creator in Mod(s) Source and run Smart Search again.";
                }

                if (!string.IsNullOrWhiteSpace(modder))
                {
                    await EnsureProfileForModderAsync(modder);
                    // Read again after the profile switch, because EnsureProfileForModderAsync may
                    // have loaded another profile's catalogue into AvailableModOptions.
                    optionsForSearch = AvailableModOptions.ToList();

                    // Secondary restriction: strictly filter by modder if catalogue entries exist for them.
                    var modderOptions = optionsForSearch
                        .Where(opt => string.Equals(opt.Modder, modder, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (modderOptions.Any())
                    {
                        // Set after the profile switch because a catalogue load clears the smart
                        // search context; UpdateFilteredAvailableOptions then limits the list to
                        // this modder.
                        _smartSearchModderFilter = modder;
                        optionsForSearch = modderOptions;
                        _logger.LogInformation("Smart search restricted to modder '{Modder}' with {Count} catalogue entries.", modder, modderOptions.Count);
                    }
                    else
                    {
                        SmartSearchStatusMessage = $"No catalogue found for '{modder}'s Mods. Select a Mod Source manually or configure a Profile for '{modder}'.";
                        _logger.LogWarning("Smart search could not find catalogue entries for modder '{Modder}'. Falling back to full catalogue.", modder);
                    }
                }

                // Find the best search term
                var searchTerm = await _smartSearchService.FindBestSearchTermAsync(
                    SelectedNotFoundMod.Name,
                    optionsForSearch);

                if (!string.IsNullOrEmpty(searchTerm))
                {
                    _logger.LogInformation("Smart search found best term '{SearchTerm}' for mod '{ModName}'",
                        searchTerm, SelectedNotFoundMod.Name);

                    // The flag is raised so that the manual-change subscription does not treat
                    // this write as the user's and clear the modder filter and the selected row.
                    _isSmartSearchUpdatingText = true;
                    try
                    {
                        SearchText = searchTerm;
                    }
                    finally
                    {
                        _isSmartSearchUpdatingText = false;
                    }
                }
                else
                {
                    _logger.LogWarning("Smart search could not find a suitable search term for mod '{ModName}'",
                        SelectedNotFoundMod.Name);

                     // An empty term clears the search box in the same way, under the same flag.
                     _isSmartSearchUpdatingText = true;
                     try
                     {
                         SearchText = string.Empty;
                     }
                     finally
                     {
                         _isSmartSearchUpdatingText = false;
                     }
                }

                // Automatically select the option whose name matches the mod name exactly, or the only option if there is just one
                var bestMatch = optionsForSearch.FirstOrDefault(opt => 
                    opt.Name.Equals(SelectedNotFoundMod.Name, StringComparison.OrdinalIgnoreCase)) ?? 
                    (optionsForSearch.Count == 1 ? optionsForSearch.First() : null);
                
                // Example: for a not-found 'Kits Pack', an option named 'kits pack' is chosen
                // because case is ignored. With no such name and exactly one candidate, that
                // candidate is chosen; otherwise nothing is preselected.
                if (bestMatch != null)
                {
                    // Select it
                    SelectedAvailableOption = bestMatch;
                    // The choice is copied into the catalogue list's selection as well.
                    SelectedAvailableOptionsFromListBox.Clear();
                    SelectedAvailableOptionsFromListBox.Add(bestMatch);
                }

                // Force update the filtered options
                UpdateFilteredAvailableOptions();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during smart search for mod '{ModName}'", SelectedNotFoundMod?.Name);
                // Reset search text on error
                _isSmartSearchUpdatingText = true;
                try
                {
                    SearchText = string.Empty;
                }
                finally
                {
                    _isSmartSearchUpdatingText = false;
                }
            }
            finally
            {
                // Reset on success and on error alike; on error the search box was also cleared
                // above, under the flag.
                IsSmartSearchActive = false;
            }
        }

        /// <summary>
        /// Replaces the selected not-found row with a row for the selected catalogue option, at the
        /// same position and with the same priority number, then clears the search and both
        /// selections. The new row is built from the catalogue ModOption directly, without the
        /// CreatePresetOptionCopy step that AddOptionCommand uses.
        /// </summary>
        private void ExecuteReplaceMod()
        {
            // These are the same conditions that enable the command; if any of them fails, nothing
            // changes and a warning is logged.
            if (SelectedNotFoundMod?.Mod.Status != ModStatus.NotFound ||
                SelectedAvailableOption == null || 
                SelectedAvailableOption.Separator)
            {
                _logger.LogWarning("ExecuteReplaceMod called but preconditions not met. SelectedNotFoundMod: {NotFoundMod}, SelectedAvailableOption: {AvailableOption}, IsSeparator: {IsSeparator}",
                    SelectedNotFoundMod?.Name, SelectedAvailableOption?.Name, SelectedAvailableOption?.Separator);
                return;
            }

            try
            {
                _logger.LogInformation("Replacing mod '{OriginalMod}' with '{ReplacementMod}'",
                    SelectedNotFoundMod.Name, SelectedAvailableOption.Name);

                // Find the original ModOptionViewModel in the current list
                var originalModIndex = CurrentPresetOptions.IndexOf(SelectedNotFoundMod);
                // -1 means the row left the preset after it was selected.
                if (originalModIndex == -1)
                {
                    _logger.LogError("Could not find original mod '{ModName}' in CurrentPresetOptions", SelectedNotFoundMod.Name);
                    return;
                }

                var priorityNumber = SelectedNotFoundMod.PriorityNumber;

                // Create new ViewModel with preserved priority
                var replacementViewModel = new ModOptionViewModel(SelectedAvailableOption);
                // The row is replaced by index, so the rows around it keep their positions;
                // UpdatePriorityNumbers is not called, and the new row takes the old row's number
                // instead.
                replacementViewModel.PriorityNumber = priorityNumber; // Preserve the original priority

                // Replace the mod in the collection
                CurrentPresetOptions[originalModIndex] = replacementViewModel;

                _logger.LogInformation("Successfully replaced mod at position {Position} with priority {Priority}", 
                    originalModIndex, priorityNumber);

                // Clear the search and selections after replacement
                SearchText = string.Empty;
                // SearchText was cleared without the smart search flag, so the manual-change
                // subscription may also reset the smart search state.
                SelectedItemsFromListBox.Clear();
                SelectedAvailableOptionsFromListBox.Clear();
                SelectedNotFoundMod = null;

                _logger.LogInformation("Cleared search and selections after successful mod replacement");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during mod replacement from '{OriginalMod}' to '{ReplacementMod}'",
                    SelectedNotFoundMod?.Name, SelectedAvailableOption?.Name);
            }
        }

        /// <summary>
        /// Called after every add, remove or reorder, so the static helper always sees the final
        /// order of all rows.
        /// </summary>
        private void UpdatePriorityNumbers()
        {
            ModOptionViewModel.UpdateFmmPriorityNumbers(CurrentPresetOptions);
        }

        /// <summary>
        /// Moves the given rows as one block to a drop position counted in the list before removal,
        /// keeping their relative order. Rows not in the preset are skipped with a warning and
        /// repeats are skipped without one; if no row is left, nothing happens.
        /// </summary>
        public void MoveOptions(List<ModOptionViewModel> draggedItemsInfo, int targetDropIndexInOriginalList)
        {
            var itemsToMove = new List<ModOptionViewModel>();
            if (draggedItemsInfo == null || !draggedItemsInfo.Any())
            {
                _logger.LogWarning("MoveOptions called with no items to move.");
                return;
            }

            // Iterate directly over the ViewModels received from the ListBox's drag data
            foreach (var draggedItemVM in draggedItemsInfo)
            {
                if (CurrentPresetOptions.Contains(draggedItemVM) && !itemsToMove.Contains(draggedItemVM)) // Ensure it's actually in the current preset and not already added to itemsToMove
                {
                    itemsToMove.Add(draggedItemVM);
                }
                else if (!CurrentPresetOptions.Contains(draggedItemVM))
                {
                    _logger.LogWarning($"Could not find item {draggedItemVM.Name} in CurrentPresetOptions.");
                }
            }

            if (!itemsToMove.Any())
            {
                _logger.LogWarning("No valid items found to move in CurrentPresetOptions based on draggedItemsInfo.");
                return;
            }

            // Sort items to move by their original order of appearance in CurrentPresetOptions
            // This is crucial for correct removal and insertion when moving multiple items.
            var sortedItemsToMove = itemsToMove.Select(item => new { Item = item, OriginalIndex = CurrentPresetOptions.IndexOf(item) })
                                           .OrderBy(x => x.OriginalIndex)
                                           .ToList();

            // Calculate how many of the items being moved were positioned *before* the target drop point.
            // This determines the offset adjustment needed for the target index after removal.
            int itemsRemovedBeforeTargetCount = sortedItemsToMove.Count(x => x.OriginalIndex < targetDropIndexInOriginalList);

            // Remove the items from the collection in reverse order of their original indices
            // to avoid disrupting the indices of subsequent items to be removed.
            foreach (var itemToRemove in sortedItemsToMove.OrderByDescending(x => x.OriginalIndex))
            {
                // Removing from the highest index down keeps each stored OriginalIndex valid for
                // the rows still to be removed. Example: removing 3 and then 2 works, while
                // removing 2 first would shift the row at 3 down to 2.
                CurrentPresetOptions.RemoveAt(itemToRemove.OriginalIndex);
            }

            // Calculate the preliminary insertion index (where the drop occurred in the list with items removed)
            int preliminaryInsertionIndex = targetDropIndexInOriginalList - itemsRemovedBeforeTargetCount;

            // Clamp the calculated insertion index to be within the valid bounds of the *current* collection size (after removal).
            // The collection size should now exclude the items that were moved.
            preliminaryInsertionIndex = Math.Max(0, Math.Min(preliminaryInsertionIndex, CurrentPresetOptions.Count));

            // Insert the moved items back into the collection in their original relative order.
            for (int i = 0; i < sortedItemsToMove.Count; i++)
            {
                // The drop index is lowered by the number of moved rows that stood before it, then
                // clamped to the shortened list. Example: in a..f, moving b and e to target 4:
                // only b stood before 4, so after removal the block goes in at 3, giving
                // a,c,d,b,e,f.
                CurrentPresetOptions.Insert(preliminaryInsertionIndex + i, sortedItemsToMove[i].Item);
            }

            UpdatePriorityNumbers();
        }

        /// <summary>
        /// Single-row form of MoveOptions, where targetIndex is a drop position in the list before
        /// removal. Example: in a,b,c,d, moving a to 3 removes it, lowers the target to 2 and gives
        /// b,c,a,d; a target of 4 gives b,c,d,a. Out-of-range targets are clamped.
        /// </summary>
        public void MoveOption(ModOptionViewModel draggedItem, int targetIndex)
        {
            if (draggedItem == null || !CurrentPresetOptions.Contains(draggedItem))
            {
                _logger.LogWarning("MoveOption: Invalid dragged item or item not in collection");
                return;
            }

            int initialIndex = CurrentPresetOptions.IndexOf(draggedItem);
            // Dropping a row on its own index changes nothing and skips renumbering; a drop at
            // index+1 still runs, removing the row and inserting it at the same place.
            if (initialIndex == targetIndex) return; // No move needed

            // Remove from current position
            CurrentPresetOptions.RemoveAt(initialIndex);

            // Adjust target index if it's after the removed item
            if (targetIndex > initialIndex)
            {
                targetIndex--; // After removing an item, the target index should be decremented
            }
            
            // Clamp the adjusted targetIndex
            targetIndex = Math.Max(0, Math.Min(targetIndex, CurrentPresetOptions.Count)); // Clamp to valid range after removal

            // Insert at new position
            CurrentPresetOptions.Insert(targetIndex, draggedItem);

            UpdatePriorityNumbers();
        }

        /// <summary>
        /// Builds a separator row named NativeSeparatorOptionName with an empty label; the label
        /// goes in Tag and is set later by ApplySeparatorLabelCommand.
        /// </summary>
        private static ModOption CreateNativeSeparatorOption()
        {
            return new ModOption
            {
                Name = NativeSeparatorOptionName,
                Separator = true,
                Tag = string.Empty,
                Comment = "Adds a native FIFA Mod Manager separator row. Label is optional."
            };
        }

        /// <summary>
        /// Copies a catalogue option field by field for the preset; a separator always gets status
        /// Copied and an empty SourcePath, whatever the catalogue entry held.
        /// </summary>
        private static ModOption CreatePresetOptionCopy(ModOption option)
        {
            return new ModOption
            {
                Name = option.Name,
                Comment = option.Comment,
                Category = option.Category,
                Separator = option.Separator,
                Tag = option.Tag,
                Modder = option.Modder,
                Status = option.Separator ? ModStatus.Copied : option.Status,
                SourcePath = option.Separator ? string.Empty : option.SourcePath
            };
        }

        /// <summary>
        /// New rows go straight after the selected row when exactly one preset row is selected,
        /// otherwise at the end. Example: with the row at index 4 of 10 selected, rows are inserted
        /// from index 5.
        /// </summary>
        private int GetPresetInsertionIndex()
        {
            int insertionIndex = CurrentPresetOptions.Count;
            var selectedVms = SelectedItemsFromListBox?.OfType<ModOptionViewModel>().ToList();
            if (selectedVms?.Count == 1)
            {
                int selectedIndex = CurrentPresetOptions.IndexOf(selectedVms[0]);
                if (selectedIndex >= 0)
                {
                    insertionIndex = selectedIndex + 1;
                }
            }

            return insertionIndex;
        }

        private void AddNativeSeparatorToPreset()
        {
            var separatorOption = CreateNativeSeparatorOption();
            CurrentPresetOptions.Insert(GetPresetInsertionIndex(), new ModOptionViewModel(separatorOption));
            UpdatePriorityNumbers();
        }

        /// <summary>
        /// Writes the current SeparatorLabel, even an empty one, to every selected separator row;
        /// other rows in the selection are left alone.
        /// </summary>
        private void ApplySeparatorLabel()
        {
            foreach (var separatorRow in SelectedItemsFromListBox.OfType<ModOptionViewModel>().Where(vm => vm.IsSeparator))
            {
                separatorRow.Tag = SeparatorLabel;
            }
        }

        /// <summary>
        /// Makes the catalogue entry with exactly this name the selected available option, the
        /// replacement ReplaceModCommand puts in place of SelectedNotFoundMod, as smart search
        /// selects its best match. A null or unknown name changes nothing.
        /// </summary>
        public void SelectModByName(string? name)
        {
            // Compared with ==, so the match is exact and case-sensitive, unlike smart search's
            // case-insensitive best match; the first entry with that name is taken.
            var option = AvailableModOptions.FirstOrDefault(opt => opt.Name == name);
            if (option == null)
            {
                return;
            }

            SelectedAvailableOption = option;
            SelectedAvailableOptionsFromListBox.Clear();
            SelectedAvailableOptionsFromListBox.Add(option);
        }

        /// <summary>
        /// Switches Mod(s) Source to the profile of the row's modder, so the picker shows that
        /// profile's display name and logo and the catalogue is that profile's. A row without a
        /// modder, or a modder without a profile, changes nothing.
        /// </summary>
        public async void FetchDisplayNameAndLogo(ModOptionViewModel option)
        {
            if (string.IsNullOrWhiteSpace(option.Modder))
            {
                return;
            }

            // This is async void, so nothing awaits it; EnsureProfileForModderAsync logs its own
            // errors rather than throwing.
            await EnsureProfileForModderAsync(option.Modder);
        }

        /// <summary>
        /// Resets the two pieces of state smart search leaves for the filter and the UI: the modder
        /// restriction and the status hint.
        /// </summary>
        private void ClearSmartSearchContext()
        {
            _smartSearchModderFilter = null;
            SmartSearchStatusMessage = string.Empty;
        }
        
        /// <summary>
        /// Rebuilds FilteredAvailableOptions from scratch. With no profile selected the list stays
        /// empty; otherwise catalogue entries are matched without regard to case on Name or Tag
        /// against SearchText, narrowed to the smart search modder when that leaves any, and mods
        /// already in the preset are dropped, though separators always stay.
        /// </summary>
        private void UpdateFilteredAvailableOptions()
        {
            try
            {
                // Cleared first, so an early return leaves an empty list rather than old results.
                FilteredAvailableOptions.Clear();

                // Early return if no profile is selected
                if (SelectedProfile == null)
                {
                    return;
                }
                
                if (CurrentPresetOptions == null || AvailableModOptions == null)
                {
                    _logger.LogWarning("UpdateFilteredAvailableOptions: CurrentPresetOptions or AvailableModOptions is null");
                    return;
                }

                // Get a list of mod names already in preset for filtering
                var existingModNames = new HashSet<string>(
                    CurrentPresetOptions
                        .Select(opt => opt?.Name)
                        .Where(name => !string.IsNullOrEmpty(name))!);

                // Filter available options based on search text and exclude existing ones
                IEnumerable<ModOption> searchResults = AvailableModOptions.AsEnumerable();

                // Example: 'kit' matches an entry named 'Kits 24' or one tagged 'Home Kit'; blank
                // search text keeps every entry.
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    searchResults = searchResults.Where(opt => 
                        opt != null && 
                        ((opt.Name?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) == true) || 
                        (!string.IsNullOrWhiteSpace(opt.Tag) && opt.Tag.Contains(SearchText, StringComparison.OrdinalIgnoreCase)))
                    );
                }

                if (!string.IsNullOrWhiteSpace(_smartSearchModderFilter))
                {
                    var modderFilteredResults = searchResults.Where(opt =>
                        opt != null &&
                        string.Equals(opt.Modder, _smartSearchModderFilter, StringComparison.OrdinalIgnoreCase));

                    // If none of the results belong to the modder, the filter is ignored and the
                    // unrestricted results stay, so the list does not go empty.
                    if (modderFilteredResults.Any())
                    {
                        searchResults = modderFilteredResults;
                    }
                }

                // Add only non-existing options and separators to the filtered collection
                foreach (var option in searchResults)
                {
                    if (option?.Name != null) // Add null check
                    {
                        // Entries without a name are never listed. Separators pass even when a row
                        // of the same name is already in the preset, so more of them can be added.
                        if (option.Separator || !existingModNames.Contains(option.Name))
                        {
                            FilteredAvailableOptions.Add(option);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catch any exceptions that might occur during the filtering process
                _logger.LogError(ex, "Error in UpdateFilteredAvailableOptions");
                // Ensure we have an empty list instead of a partially filled one
                try
                {
                    FilteredAvailableOptions.Clear();
                }
                catch
                {
                    _logger.LogError("Failed to clear FilteredAvailableOptions after error");
                }
            }
        }

        /// <summary>
        /// Finds the first available profile whose stored Creator equals the modder, ignoring case,
        /// and if it is not already selected, selects it and loads its catalogue directly. That
        /// load sets _catalogueProfile, so the SelectedProfile subscription skips a second load of
        /// the same profile.
        /// </summary>
        private async Task EnsureProfileForModderAsync(string modder)
        {
            try
            {
                var profileMatch = AvailableProfiles.FirstOrDefault(p =>
                {
                    // A profile missing from the profile service's Profiles dictionary can never
                    // match.
                    if (!_profileService.Profiles.TryGetValue(p.Id, out var profile))
                    {
                        return false;
                    }

                    return string.Equals(profile.Creator, modder, StringComparison.OrdinalIgnoreCase);
                });

                // When no profile matches, or the match is already selected, nothing changes and
                // the current catalogue stays.
                if (profileMatch != null && SelectedProfile != profileMatch)
                {
                    _logger.LogInformation("Switching profile to {Profile} for modder '{Modder}'", profileMatch.ProfileDisplayName, modder);
                    SelectedProfile = profileMatch;
                    await LoadModOptionsForSelectedProfileAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error ensuring profile selection for modder '{Modder}'", modder);
            }
        }
        
        /// <summary>
        /// Fills the dialog from a preset and must run before any editing. The given preset object
        /// becomes EditingPreset and is changed in place by edits and saves; rows are built from
        /// its Options, the given profiles replace AvailableProfiles, and the given profile, or the
        /// first, is selected.
        /// </summary>
        public async void LoadPreset(Preset presetToEdit, IEnumerable<ProfileDisplay> availableProfiles, ProfileDisplay initialProfileToSelect)
        {
            EditingPreset = presetToEdit; // No clone needed if we operate directly and save overwrites potentially new name
            // Kept so that saves can tell an overwrite from a rename.
            _originalPresetName = presetToEdit.Name; 
            DialogTitle = $"Edit Preset: {EditingPreset.Name}";
            
            // The setter of EditingPreset raises only its own name, so the fields that read
            // through it are refreshed here.
            this.RaisePropertyChanged(nameof(PresetName));
            this.RaisePropertyChanged(nameof(PresetDescription));
            this.RaisePropertyChanged(nameof(PresetCurator));

            CurrentPresetOptions.Clear();
            if (EditingPreset.Options != null)
            {
                foreach (var opt in EditingPreset.Options)
                {
                    CurrentPresetOptions.Add(new ModOptionViewModel(opt));
                }
                // Called inside the null check; a preset without Options keeps an empty row list.
                UpdatePriorityNumbers(); // Assigns PriorityNumber to ViewModels
            }

            AvailableProfiles.Clear();
            if (availableProfiles != null)
            {
                 foreach (var p in availableProfiles)
                 {
                    AvailableProfiles.Add(p);
                 }
            }

            // A null initial profile falls back to the first available one; with no profiles,
            // SelectedProfile stays null and the catalogue list stays empty.
            SelectedProfile = initialProfileToSelect ?? AvailableProfiles.FirstOrDefault();
            
            // A direct load starts only while the catalogue is empty. Otherwise the
            // SelectedProfile subscription loads it once the selection has held, unless it is the
            // profile already loaded.
            if (SelectedProfile != null && !AvailableModOptions.Any())
            {
                await LoadModOptionsForSelectedProfileAsync();
            }
            // UpdateFilteredAvailableOptions will be triggered by changes to SelectedProfile or AvailableModOptions
        }

        /// <summary>
        /// Same as LoadPreset, except the rows come from already processed row view models, which
        /// carry statuses such as NotFound that drive smart search and replacement;
        /// EditingPreset.Options is not read.
        /// </summary>
        public async void LoadPresetWithProcessedMods(Preset presetToEdit, IEnumerable<ModOptionViewModel> processedMods, IEnumerable<ProfileDisplay> availableProfiles, ProfileDisplay initialProfileToSelect)
        {
            EditingPreset = presetToEdit;
            _originalPresetName = presetToEdit.Name; 
            DialogTitle = $"Edit Preset: {EditingPreset.Name}";
            
            this.RaisePropertyChanged(nameof(PresetName));
            this.RaisePropertyChanged(nameof(PresetDescription));
            this.RaisePropertyChanged(nameof(PresetCurator));

            CurrentPresetOptions.Clear();
            if (processedMods != null)
            {
                // Use processed mods with correct status information (including NotFound statuses)
                foreach (var modViewModel in processedMods)
                {
                    // Each processed row is wrapped in a new ModOptionViewModel rather than added
                    // as it is.
                    CurrentPresetOptions.Add(new ModOptionViewModel(modViewModel));
                }
                UpdatePriorityNumbers();
            }

            AvailableProfiles.Clear();
            if (availableProfiles != null)
            {
                 foreach (var p in availableProfiles)
                 {
                    AvailableProfiles.Add(p);
                 }
            }

            SelectedProfile = initialProfileToSelect ?? AvailableProfiles.FirstOrDefault();
            
            if (SelectedProfile != null && !AvailableModOptions.Any())
            {
                await LoadModOptionsForSelectedProfileAsync();
            }
        }
        
        /// <summary>
        /// Replaces the catalogue with the selected profile's mod options. It records the profile
        /// as _catalogueProfile and clears the smart search context before loading, suppresses a
        /// refilter for each added item while filling, and refilters once at the end.
        /// </summary>
        private async Task LoadModOptionsForSelectedProfileAsync()
        {
            if (SelectedProfile == null)
            {
                UpdateFilteredAvailableOptions(); // Clears the list if no profile
                return;
            }
            
            // Recorded before the await, so the SelectedProfile subscription, which fires after
            // its 100 ms throttle, sees this profile as loaded and does not start a second load.
            _catalogueProfile = SelectedProfile;
            ClearSmartSearchContext();

            // Stops the merged subscription from refiltering for each added entry; one refilter
            // follows at the end.
            _suppressReactiveUpdates = true;
            try
            {
                // Each load takes a new number, and if another load started during the await, this
                // result is dropped and the newer load fills the list. Example: loads 1 and 2
                // overlap; when load 1 returns, the counter is 2, so it exits without adding
                // entries and without the final refilter.
                var loadVersion = ++_catalogueLoadVersion;
                // Cleared before the await, so the list is empty while loading and no old
                // catalogue is shown.
                AvailableModOptions.Clear();
                var options = await _profileService.GetModOptionsAsync(SelectedProfile.Id);
                if (loadVersion != _catalogueLoadVersion)
                    return;
                foreach (var opt in options.ToList())
                {
                    AvailableModOptions.Add(opt);
                }
            }
            catch (Exception ex)
            {
                // On failure, the entries added so far stay (none if the service call itself
                // failed) and the final refilter below still runs.
                _logger.LogError(ex, $"Failed to load mod options for profile {SelectedProfile.ProfileDisplayName}.");
            }
            finally
            {
                _suppressReactiveUpdates = false;
            }
            
            // Only update filtered options once at the end
            UpdateFilteredAvailableOptions();
        }

        /// <summary>
        /// Builds display entries from profiles; Id is the profile's Name, the value
        /// EnsureProfileForModderAsync passes to _profileService.Profiles.TryGetValue.
        /// </summary>
        public void SetAvailableProfiles(List<Profile> activeProfiles)
        {
            AvailableProfiles.Clear();
            foreach (var profile in activeProfiles)
            {
                AvailableProfiles.Add(new ProfileDisplay
                {
                    Id = profile.Name,
                    ProfileDisplayName = profile.DisplayName,
                    LogoPath = profile.LogoPath
                });
            }
        }

        /// <summary>
        /// Replaces the preset list selection with those of the given rows still in the list.
        /// Reactive updates are suppressed meanwhile, so emptying and refilling the selection does
        /// not clear SelectedNotFoundMod partway through.
        /// </summary>
        public void SafelyUpdateSelectedItems(IEnumerable<ModOptionViewModel> itemsToSelect)
        {
            try
            {
                _suppressReactiveUpdates = true;
                SelectedItemsFromListBox.Clear();
                foreach (var item in itemsToSelect)
                {
                    if (CurrentPresetOptions.Contains(item)) // Ensure item is still in the list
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
        /// Ends every subscription held in _disposables, once; later calls, and calls with
        /// disposing false, do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                _disposables?.Dispose();
                _disposed = true;
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
