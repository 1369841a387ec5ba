/*
 * Drives a step-by-step builder that turns a published gameplay recipe into a mod preset.
 * InitializeAsync loads the recipe catalogue and fills the choice lists, and loading a collection
 * fills families, variants, tunings and recipe entries. Each selection setter then cascades into
 * the dependent lists, the verification state and the preset preview unless
 * _suppressSelectionChanges is set for programmatic updates. Verification and opening the editor
 * resolve the recipe against the chosen installed profile and build a full draft through the draft
 * service. Every asynchronous step runs inside one operation from BeginOperation, and its results
 * are applied only while that operation is still current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using FCModHub.Models;
using FCModHub.Models.Gameplay;
using FCModHub.Services;
using FCModHub.Services.Gameplay;
using ReactiveUI;

namespace FCModHub.ViewModels.Experimental;

/// <summary>
/// Must be initialized with InitializeAsync before any command can run, and must be disposed to
/// detach from the feature gate and cancel running work. A gate that turns off cancels work in
/// progress and clears all content.
/// </summary>
public sealed class GameplayRecipeBuilderViewModel : ViewModelBase, IDisposable
{
    private readonly IGameplayReleaseProvider _releaseProvider;
    private readonly IGameplayRecipeResolver _resolver;
    private readonly IGameplayRecipeDraftService _draftService;
    private readonly ICatalogueService _catalogueService;
    private readonly IGameplayBuilderFeatureGate _gate;
    private readonly IClipboardService? _clipboard;
    /// <summary>
    /// Linked into every operation's token source and cancelled in Dispose, so disposal stops any
    /// pending load or check.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CompositeDisposable _subscriptions = new();
    /// <summary>
    /// Source of the one operation whose results may still be applied. BeginOperation cancels and
    /// replaces it, and EndOperation clears it only if it is still the same instance.
    /// </summary>
    private CancellationTokenSource? _activeOperation;
    private GameplayRelease? _release;
    private GameplayRecipeResolution? _resolution;
    private GameplayRecipeDraftResult? _draft;
    private IReadOnlyList<GameplayCollection> _catalogCollections = [];
    /// <summary>
    /// Row identities passed into InitializeAsync. When non-null they take precedence over
    /// identities rebuilt from the destination preset when a release is applied.
    /// </summary>
    private IReadOnlyList<GameplayPresetRowIdentity>? _suppliedExistingRowIdentities;
    /// <summary>
    /// Row identities for the destination preset's existing rows, replaced by
    /// RevalidateExistingBindingsAsync during a check. They are sent to the draft service only when
    /// a destination preset exists.
    /// </summary>
    private IReadOnlyList<GameplayPresetRowIdentity> _existingRowIdentities = [];
    /// <summary>
    /// Case-insensitive names of non-separator items from the selected profile's catalogue index.
    /// The set is filled only by a check or by opening the editor and is reset to empty whenever
    /// verification is invalidated, so a swap preview removes rows using an empty set until then.
    /// </summary>
    private IReadOnlySet<string> _selectedCreatorCatalogueNames = EmptyNames();
    /// <summary>
    /// Incremented by each BeginOperation; an operation stays current only while its captured value
    /// still equals this counter.
    /// </summary>
    private long _operationSequence;
    private bool _disposed;
    /// <summary>
    /// While true, selection setters store and announce the value but skip their cascades (reloads,
    /// invalidation, preview rebuilds). Populate methods set it around programmatic selections and
    /// then run the needed steps themselves.
    /// </summary>
    private bool _suppressSelectionChanges;
    private bool _isBusy;
    private bool _isVerifying;
    private bool _isInitialized;
    private string _errorMessage = string.Empty;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// Restored to this text by InvalidateVerification and ResetContent.
    /// </summary>
    private string _verificationSummary = "Not checked";
    private bool _settingsAcknowledged;
    private GameplayRecipeChoiceViewModel? _selectedRecipe;
    private GameplayFamilyChoice? _selectedFamily;
    private GameplayTuningChoice? _selectedTuning;
    private GameplayBuilderProfileChoice? _selectedProfile;
    private GameplayCollectionChoice? _selectedCollection;
    private GameplayDestinationChoice? _selectedDestination;
    private GameplayTargetChoice? _selectedTargetProfile;
    private GameplayInsertionChoice? _selectedInsertion;

    public ObservableCollection<GameplayFamilyChoice> Families { get; } = [];
    public ObservableCollection<GameplayTuningChoice> TuningChoices { get; } = [];
    public ObservableCollection<GameplayPillViewModel> ProvenancePills { get; } = [];
    public ObservableCollection<GameplayMeterSegmentViewModel> AxisMeter { get; } = [];
    public ObservableCollection<string> Strengths { get; } = [];
    public ObservableCollection<string> Tradeoffs { get; } = [];
    public ObservableCollection<GameplayRecipeChoiceViewModel> Recipes { get; } = [];
    public ObservableCollection<GameplayBuilderProfileChoice> Profiles { get; } = [];
    public ObservableCollection<GameplayCollectionChoice> Collections { get; } = [];
    public ObservableCollection<GameplayDestinationChoice> Destinations { get; } = [];
    public ObservableCollection<GameplayTargetChoice> TargetProfiles { get; } = [];
    public ObservableCollection<GameplayInsertionChoice> InsertionChoices { get; } = [];
    public ObservableCollection<GameplayRecipeEntryViewModel> RecipeEntries { get; } = [];
    public ObservableCollection<GameplaySettingViewModel> Settings { get; } = [];
    public ObservableCollection<GameplayCombinedRowViewModel> CombinedRows { get; } = [];
    public ObservableCollection<GameplayValidationIssueViewModel> ValidationIssues { get; } = [];
    public ReactiveCommand<Unit, Unit> SelectTuningCommand { get; }
    public bool HasFamilies => Families.Count > 0;
    public string StyleName => SelectedFamily?.Family.Title ?? string.Empty;
    public string StyleDescription => SelectedFamily?.Family.Summary ?? string.Empty;
    public string VariantAxisLabel => SelectedFamily?.Family.VariantAxis ?? string.Empty;
    public string AxisMeterLabel => VariantAxisLabel.ToUpperInvariant();
    public string CollectionTitle => _release?.Source.PackageTitle ?? string.Empty;
    public string CurationNote => _release?.Curation.Note ?? string.Empty;

    public string SelectedVariantTitle => SelectedRecipe?.DisplayTitle ?? string.Empty;
    public string VariantDifference => SelectedRecipe?.Recipe.Variant.Difference ?? string.Empty;
    public string VariantSubtitle => SelectedRecipe?.Description ?? string.Empty;
    /// <summary>
    /// For example one setting gives "apply manually · 1 value" and three give "apply manually · 3
    /// values".
    /// </summary>
    public string SettingsCountText => Settings.Count == 1
        ? $"apply manually · {Settings.Count} value"
        : $"apply manually · {Settings.Count} values";
    /// <summary>
    /// Empty only when the recipe carries a setting keyed "match.half_length_minutes"; otherwise
    /// the note explains that no half length is given.
    /// </summary>
    public string SettingsFootnote => Settings.Any(setting => setting.Key == "match.half_length_minutes")
        ? string.Empty
        : "Half length: not prescribed by the reviewed sources.";
    public bool HasSettingsFootnote => !string.IsNullOrEmpty(SettingsFootnote);
    /// <summary>
    /// One "Label: Value" line per setting. It is empty when there are no settings, and
    /// CopySettingsChecklistAsync then copies nothing.
    /// </summary>
    public string SettingsChecklistText => string.Join(Environment.NewLine,
        Settings.Select(setting => setting.Label + ": " + setting.Value));
    private string _copyChecklistLabel = CopyChecklistIdleLabel;
    public string CopyChecklistLabel
    {
        get => _copyChecklistLabel;
        private set => this.RaiseAndSetIfChanged(ref _copyChecklistLabel, value);
    }
    /// <summary>
    /// Counts only entries with IsSelected, unlike SelectedOptionCountText, which also counts
    /// required entries. For example, with three selected entries, a swap insertion and two removed
    /// rows, it reads "… 3 mods replacing 2 existing rows". With the End insertion it reads "…
    /// added at the end".
    /// </summary>
    public string FooterSummary
    {
        get
        {
            if (SelectedRecipe is null) return string.Empty;
            var optionCount = RecipeEntries.Count(entry => entry.IsSelected);
            var modLabel = optionCount == 1 ? "1 mod" : $"{optionCount} mods";
            var destination = SelectedDestination?.DisplayName ?? "a preset";
            if (IsSwapping)
            {
                if (RemovedRowCount == 0)
                    return $"Installing {SelectedRecipe.DisplayTitle} → {destination}, {modLabel}; nothing by this creator to replace";
                var removedLabel = RemovedRowCount == 1 ? "1 existing row" : RemovedRowCount + " existing rows";
                return $"Installing {SelectedRecipe.DisplayTitle} → {destination}, {modLabel} replacing {removedLabel}";
            }
            var position = SelectedInsertion?.DisplayName;
            if (!string.IsNullOrWhiteSpace(position))
                return $"Installing {SelectedRecipe.DisplayTitle} → {destination}, {modLabel} added at the {position.ToLowerInvariant()}";
            return $"Installing {SelectedRecipe.DisplayTitle} → {destination}, {modLabel}";
        }
    }
    public bool HasTuning => TuningChoices.Count > 0;
    public bool CanSelectTuning => SelectedTuning is not null && !IsBusy;
    public string TuningDescription => SelectedTuning?.Description ?? string.Empty;
    /// <summary>
    /// Reference equality stops reassignment of the same choice. A user change rebuilds the variant
    /// list for the new family and cancels any running operation.
    /// </summary>
    public GameplayFamilyChoice? SelectedFamily
    {
        get => _selectedFamily;
        set
        {
            if (ReferenceEquals(value, _selectedFamily)) return;
            _ = this.RaiseAndSetIfChanged(ref _selectedFamily, value);
            this.RaisePropertyChanged(nameof(StyleName));
            this.RaisePropertyChanged(nameof(StyleDescription));
            this.RaisePropertyChanged(nameof(VariantAxisLabel));
            this.RaisePropertyChanged(nameof(AxisMeterLabel));
            if (!_suppressSelectionChanges && _release is not null) PopulateVariants(_release, true);
        }
    }

    /// <summary>
    /// Has no equality short-circuit, so each assignment re-announces the description and the
    /// command state.
    /// </summary>
    public GameplayTuningChoice? SelectedTuning
    {
        get => _selectedTuning;
        set
        {
            _ = this.RaiseAndSetIfChanged(ref _selectedTuning, value);
            this.RaisePropertyChanged(nameof(TuningDescription));
            this.RaisePropertyChanged(nameof(CanSelectTuning));
        }
    }

    /// <summary>
    /// A tuning can point at a recipe in another family. Switching the family first repopulates
    /// Recipes, so the target recipe is in the list for the First lookup. Selecting that recipe
    /// through the setter then rebuilds entries and tunings for it.
    /// </summary>
    private void SelectTuning()
    {
        if (_release is null || SelectedTuning is null || IsBusy) return;
        var target = SelectedTuning.Target;
        if (target.FamilyId != SelectedFamily?.Family.FamilyId)
            SelectedFamily = Families.FirstOrDefault(f => f.Family.FamilyId == target.FamilyId);
        SelectedRecipe = Recipes.First(r => r.Recipe.RecipeId == target.RecipeId);
        StatusMessage = "Tuning selected. Review the complete target recipe, then open it in the editor.";
    }

    public ReactiveCommand<Unit, Unit> VerifyFilesCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelVerificationCommand { get; }
    public ReactiveCommand<Unit, GameplayRecipeBuilderResult?> OpenEditorCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> CopyChecklistCommand { get; }

    /// <summary>
    /// The clipboard is optional; without it the copy command does nothing.
    /// </summary>
    public GameplayRecipeBuilderViewModel(
        IGameplayReleaseProvider releaseProvider,
        IGameplayRecipeResolver resolver,
        IGameplayRecipeDraftService draftService,
        ICatalogueService catalogueService,
        IGameplayBuilderFeatureGate gate,
        IClipboardService? clipboard = null)
    {
        _clipboard = clipboard;
        _releaseProvider = releaseProvider;
        _resolver = resolver;
        _draftService = draftService;
        _catalogueService = catalogueService;
        _gate = gate;
        // Detached again in Dispose.
        _gate.Changed += OnGateChanged;

        // Each command's can-execute comes from a computed Can* or Is* property. Those values
        // reach WhenAnyValue only because RaiseActionStateChanged and the busy setters raise
        // change notifications for them.
        VerifyFilesCommand = ReactiveCommand.CreateFromTask(VerifyFilesAsync,
            this.WhenAnyValue(viewModel => viewModel.CanVerify));
        CancelVerificationCommand = ReactiveCommand.Create(CancelVerification,
            this.WhenAnyValue(viewModel => viewModel.IsVerifying));
        OpenEditorCommand = ReactiveCommand.CreateFromTask(CreateEditorResultAsync,
            this.WhenAnyValue(viewModel => viewModel.CanOpenEditor));
        // Runs an empty action; the view model does nothing on cancel beyond the command's own
        // execution signals.
        CancelCommand = ReactiveCommand.Create(() => { });
        SelectTuningCommand = ReactiveCommand.Create(SelectTuning,
            this.WhenAnyValue(vm => vm.CanSelectTuning));
        CopyChecklistCommand = ReactiveCommand.CreateFromTask(CopySettingsChecklistAsync);
        VerifyFilesCommand.DisposeWith(_subscriptions);
        CancelVerificationCommand.DisposeWith(_subscriptions);
        OpenEditorCommand.DisposeWith(_subscriptions);
        CancelCommand.DisposeWith(_subscriptions);
        SelectTuningCommand.DisposeWith(_subscriptions);
        CopyChecklistCommand.DisposeWith(_subscriptions);
    }

    /// <summary>
    /// A user change rebuilds entries, settings and tunings through SelectRecipe. SelectRecipe
    /// accepts a null choice and then leaves those lists empty.
    /// </summary>
    public GameplayRecipeChoiceViewModel? SelectedRecipe
    {
        get => _selectedRecipe;
        set
        {
            if (ReferenceEquals(_selectedRecipe, value)) return;
            _ = this.RaiseAndSetIfChanged(ref _selectedRecipe, value);
            this.RaisePropertyChanged(nameof(RecipeSummary));
            if (!_suppressSelectionChanges) SelectRecipe(value!);
        }
    }

    /// <summary>
    /// A user change discards verification, lists the recipe collections of the new profile's
    /// creator, clears the loaded release and loads the sole collection when there is exactly one.
    /// </summary>
    public GameplayBuilderProfileChoice? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            if (ReferenceEquals(_selectedProfile, value)) return;
            _ = this.RaiseAndSetIfChanged(ref _selectedProfile, value);
            if (_suppressSelectionChanges) return;
            InvalidateVerification();
            ConfigureCollectionsForSelectedProfile();
        }
    }

    /// <summary>
    /// A user change discards verification and starts a fire-and-forget load of the chosen
    /// collection. LoadSelectedCollectionAsync handles its own failures.
    /// </summary>
    public GameplayCollectionChoice? SelectedCollection
    {
        get => _selectedCollection;
        set
        {
            if (ReferenceEquals(_selectedCollection, value)) return;
            _ = this.RaiseAndSetIfChanged(ref _selectedCollection, value);
            if (_suppressSelectionChanges) return;
            InvalidateVerification();
            if (value is not null) _ = LoadSelectedCollectionAsync(value);
        }
    }

    /// <summary>
    /// FooterSummary and CanChooseTarget are announced even during suppressed updates. A user
    /// change also picks the destination's stored target, resets the insertion choices to End and
    /// discards verification.
    /// </summary>
    public GameplayDestinationChoice? SelectedDestination
    {
        get => _selectedDestination;
        set
        {
            if (ReferenceEquals(_selectedDestination, value)) return;
            _ = this.RaiseAndSetIfChanged(ref _selectedDestination, value);
            this.RaisePropertyChanged(nameof(FooterSummary));
            this.RaisePropertyChanged(nameof(CanChooseTarget));
            if (_suppressSelectionChanges) return;
            SelectTargetForDestination();
            RebuildInsertionChoices();
            InvalidateVerification();
        }
    }

    public GameplayTargetChoice? SelectedTargetProfile
    {
        get => _selectedTargetProfile;
        set
        {
            if (ReferenceEquals(_selectedTargetProfile, value)) return;
            _ = this.RaiseAndSetIfChanged(ref _selectedTargetProfile, value);
            if (!_suppressSelectionChanges) RefreshDraftOrPreview();
        }
    }

    /// <summary>
    /// The stored removal count is zeroed before the preview runs again, so a stale count from a
    /// previous swap is never shown. RefreshDraftOrPreview or the preliminary preview then sets the
    /// current count.
    /// </summary>
    public GameplayInsertionChoice? SelectedInsertion
    {
        get => _selectedInsertion;
        set
        {
            if (ReferenceEquals(_selectedInsertion, value)) return;
            _ = this.RaiseAndSetIfChanged(ref _selectedInsertion, value);
            _removedRowCount = 0;
            this.RaisePropertyChanged(nameof(IsSwapping));
            this.RaisePropertyChanged(nameof(RemovedRowCount));
            this.RaisePropertyChanged(nameof(FooterSummary));
            if (!_suppressSelectionChanges) RefreshDraftOrPreview();
        }
    }

    /// <summary>
    /// A change only triggers a preview rebuild; SelectRecipe resets this flag to false for each
    /// recipe.
    /// </summary>
    public bool SettingsAcknowledged
    {
        get => _settingsAcknowledged;
        set
        {
            if (_settingsAcknowledged == value) return;
            _ = this.RaiseAndSetIfChanged(ref _settingsAcknowledged, value);
            if (!_suppressSelectionChanges) RefreshDraftOrPreview();
        }
    }

    /// <summary>
    /// The busy flags feed every Can* property, so each change raises the action state again to
    /// refresh command availability.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            _ = this.RaiseAndSetIfChanged(ref _isBusy, value);
            RaiseActionStateChanged();
        }
    }

    public bool IsVerifying
    {
        get => _isVerifying;
        private set
        {
            _ = this.RaiseAndSetIfChanged(ref _isVerifying, value);
            RaiseActionStateChanged();
        }
    }

    public bool IsInitialized
    {
        get => _isInitialized;
        private set
        {
            _ = this.RaiseAndSetIfChanged(ref _isInitialized, value);
            RaiseActionStateChanged();
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            _ = this.RaiseAndSetIfChanged(ref _errorMessage, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            _ = this.RaiseAndSetIfChanged(ref _statusMessage, value);
            this.RaisePropertyChanged(nameof(HasStatus));
        }
    }
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    public string VerificationSummary
    {
        get => _verificationSummary;
        private set => this.RaiseAndSetIfChanged(ref _verificationSummary, value);
    }
    public string RecipeSummary => SelectedRecipe?.Recipe.Summary ?? string.Empty;
    public string SelectedOptionCountText
    {
        get
        {
            var count = RecipeEntries.Count(entry => entry.IsRequired || entry.IsSelected);
            return count == 1 ? "1 mod option" : $"{count} mod options";
        }
    }
    public string CombinedCountText => CombinedRows.Count == 1 ? "1 row" : $"{CombinedRows.Count} rows";
    public bool HasValidationIssues => ValidationIssues.Count > 0;
    public bool HasMultipleCollections => Collections.Count > 1;
    /// <summary>
    /// Only a new preset can take a chosen target profile; an existing destination keeps the target
    /// stored on it.
    /// </summary>
    public bool CanChooseTarget => !_disposed && !IsBusy && SelectedDestination?.IsNew == true;
    public bool CanVerify => !_disposed && _gate.IsEnabled && IsInitialized && !IsBusy
        && _release is not null && SelectedRecipe is not null && SelectedProfile is not null
        && SelectedCollection is not null;
    /// <summary>
    /// Opening the editor also needs a destination and an insertion choice, which checking files
    /// does not.
    /// </summary>
    public bool CanOpenEditor => !_disposed && _gate.IsEnabled && IsInitialized && !IsBusy
        && _release is not null && SelectedRecipe is not null && SelectedProfile is not null
        && SelectedCollection is not null && SelectedDestination is not null && SelectedInsertion is not null;

    /// <summary>
    /// Starts from a clean state each time and returns silently while disposed or busy. The steps
    /// run in a fixed order: catalogue, targets, destinations, profiles, collections, then the
    /// release of the selected collection, all under one operation whose caller token can cancel
    /// it.
    /// </summary>
    public async Task InitializeAsync(
        IReadOnlyList<Profile> activeProfiles,
        IReadOnlyList<string> targetFmmProfiles,
        Preset? selectedPreset = null,
        IReadOnlyList<GameplayPresetRowIdentity>? selectedPresetRowIdentities = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(activeProfiles);
        ArgumentNullException.ThrowIfNull(targetFmmProfiles);
        if (_disposed || IsBusy) return;
        ResetContent();
        if (!_gate.IsEnabled)
        {
            ErrorMessage = "Gameplay Recipes is turned off. Turn it on in Settings › Beta.";
            return;
        }

        var operation = BeginOperation(cancellationToken, false);
        try
        {
            // A stale-result check follows every await; if a newer operation, the gate or disposal
            // has intervened, nothing is applied.
            var catalogResult = await _releaseProvider.LoadCatalogAsync(true, operation.Cancellation.Token);
            if (!operation.IsCurrent()) return;
            _catalogCollections = [.. catalogResult.Collections];
            // Copied so that later changes to the caller's list cannot alter what this view model
            // sends.
            _suppliedExistingRowIdentities = selectedPresetRowIdentities?.ToArray();
            // Targets must exist before destinations, because choosing a destination selects its
            // stored target from TargetProfiles.
            PopulateTargets(targetFmmProfiles);
            PopulateDestinations(selectedPreset);
            PopulateProfiles(activeProfiles, _catalogCollections);
            // Set before collections are configured, since later collection loads and the action
            // flags require it.
            IsInitialized = true;
            // Passing false lists the collections without clearing state or starting a separate
            // load. The release is loaded below inside this same operation instead.
            ConfigureCollectionsForSelectedProfile(false);
            if (Profiles.Count == 0)
            {
                StatusMessage = "Activate a supported mod collection to continue.";
                return;
            }
            if (SelectedProfile is null)
            {
                StatusMessage = "Choose an installed mod collection.";
                return;
            }
            if (SelectedCollection is null)
            {
                StatusMessage = "Choose a recipe collection.";
                return;
            }
            var releaseResult = await _releaseProvider.LoadCurrentAsync(
                SelectedCollection.Collection.CollectionId, false, operation.Cancellation.Token);
            if (!operation.IsCurrent()) return;
            // Can throw a collection_mismatch GameplayReleaseException, which the handler below
            // shows as an error with that code.
            ApplyLoadedRelease(releaseResult);
            StatusMessage = BuildSourceStatus(catalogResult, releaseResult);
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
            // The filter matches only when this operation's own token was cancelled (newer
            // operation, gate off, disposal or caller). Such a cancel is silent, and any other
            // cancellation exception falls through to the general handler.
            return;
        }
        catch (GameplayReleaseException exception)
        {
            // Errors are reported only while this operation is still current, so a superseded load
            // never overwrites newer messages.
            if (operation.IsCurrent())
            {
                ErrorMessage = $"Gameplay recipes could not be loaded ({exception.Code}).";
            }
        }
        catch (Exception)
        {
            if (operation.IsCurrent())
            {
                ErrorMessage = "Gameplay recipes could not be loaded. Check your connection and try again.";
            }
        }
        finally
        {
            // Always runs; it disposes the token source and clears the busy flags only if no newer
            // operation has started.
            EndOperation(operation);
        }
    }

    /// <summary>
    /// Triggered fire-and-forget by collection selection, so every failure is caught here. It uses
    /// no caller token; only a newer operation, the gate or disposal can cancel it. It returns
    /// without changes unless a profile is selected.
    /// </summary>
    private async Task LoadSelectedCollectionAsync(GameplayCollectionChoice collectionChoice)
    {
        if (_disposed || !_gate.IsEnabled || !IsInitialized || SelectedProfile is not { } profileChoice) return;

        var operation = BeginOperation(CancellationToken.None, false);
        ErrorMessage = string.Empty;
        StatusMessage = "Loading the latest recipes…";
        // The previous collection's recipes are cleared before the await so they are never shown
        // beside the new collection's selection.
        ClearLoadedRelease();
        try
        {
            var result = await _releaseProvider.LoadCurrentAsync(
                collectionChoice.Collection.CollectionId, false, operation.Cancellation.Token);
            // Besides being current, the profile and collection must be the same ones this load
            // started with, or the result is dropped.
            if (!operation.IsCurrent() || SelectedProfile != profileChoice
                || SelectedCollection != collectionChoice) return;
            ApplyLoadedRelease(result);
            StatusMessage = BuildSourceStatus(null, result);
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (GameplayReleaseException exception)
        {
            if (operation.IsCurrent())
            {
                ErrorMessage = $"Gameplay recipes could not be loaded ({exception.Code}).";
            }
        }
        catch (Exception)
        {
            if (operation.IsCurrent())
            {
                ErrorMessage = "Gameplay recipes could not be loaded. Check your connection and try again.";
            }
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// Accepts a release only when its descriptor's collection id equals the selected collection's
    /// id, its descriptor creator equals the profile's creator, and the release's own source
    /// creator equals the descriptor's (all exact ordinal comparisons). Otherwise it throws
    /// collection_mismatch.
    /// </summary>
    private void ApplyLoadedRelease(GameplayReleaseLoadResult result)
    {
        if (SelectedProfile is null || SelectedCollection is null
            || !string.Equals(result.Descriptor.CollectionId, SelectedCollection.Collection.CollectionId, StringComparison.Ordinal)
            || !string.Equals(result.Descriptor.ModderName, SelectedProfile.Profile.Creator, StringComparison.Ordinal)
            || !string.Equals(result.Release.Source.ModderName, result.Descriptor.ModderName, StringComparison.Ordinal))
        {
            throw new GameplayReleaseException("collection_mismatch",
                "The gameplay release does not match the selected mod collection.");
        }

        _release = result.Release;
        // Identities supplied by the caller win. Otherwise they are derived from the destination
        // preset's stored recipe bindings, marked unverified.
        _existingRowIdentities = _suppliedExistingRowIdentities?.ToArray()
            ?? BuildExistingBindingIdentities(SelectedDestination?.DestinationPreset, result.Release.Source.ModderName);
        RefreshProvenancePills();
        this.RaisePropertyChanged(nameof(CollectionTitle));
        this.RaisePropertyChanged(nameof(CurationNote));
        // Populating recipes invalidates verification, so the refresh below shows the preliminary
        // preview until a check runs.
        PopulateRecipes(result.Release);
        RefreshDraftOrPreview();
    }

    /// <summary>
    /// Drops the loaded release and everything derived from it but keeps profiles, collections,
    /// destinations and targets.
    /// </summary>
    private void ClearLoadedRelease()
    {
        _release = null;
        _resolution = null;
        _draft = null;
        _selectedCreatorCatalogueNames = EmptyNames();
        // Entry handlers are detached before the list is cleared so discarded entry view models
        // can no longer trigger preview rebuilds.
        foreach (var entry in RecipeEntries) entry.SelectionChanged -= OnEntrySelectionChanged;
        Recipes.Clear();
        Families.Clear();
        TuningChoices.Clear();
        SelectedTuning = null;
        // Assigned to the field rather than the setter, which would try to repopulate variants;
        // the change is announced by hand.
        _selectedFamily = null;
        this.RaisePropertyChanged(nameof(SelectedFamily));
        this.RaisePropertyChanged(nameof(HasFamilies));
        RecipeEntries.Clear();
        Settings.Clear();
        ValidationIssues.Clear();
        RefreshProvenancePills();
        RefreshVariantDetail(null);
        this.RaisePropertyChanged(nameof(CollectionTitle));
        this.RaisePropertyChanged(nameof(CurationNote));
        RefreshPreliminaryPreview();
        RaiseValidationStateChanged();
        RaiseActionStateChanged();
    }

    /// <summary>
    /// Precedence is stale data, then cached data, then a service warning, then no message. For
    /// example, a release served from cache that is not stale gives "Showing the latest saved
    /// recipes.". The catalogue is null when only one collection is reloaded.
    /// </summary>
    private static string BuildSourceStatus(
        GameplayCatalogLoadResult? catalog,
        GameplayReleaseLoadResult release)
    {
        if (catalog?.IsStale == true || release.IsStale)
        {
            return "Showing saved recipes. Connect to the internet to get the latest ones.";
        }

        if (release.Source == GameplayDataSource.Cache
            || catalog?.Source == GameplayDataSource.Cache)
        {
            return "Showing the latest saved recipes.";
        }

        if (!string.IsNullOrWhiteSpace(catalog?.WarningCode)
            || !string.IsNullOrWhiteSpace(release.WarningCode))
        {
            return "Recipes loaded, but the service reported a problem. Some details may be out of date.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Takes snapshots of the release, recipe and profile, then resolves the recipe, revalidates
    /// the destination's existing rows and reads the profile's catalogue index. A stale-result
    /// check follows each await. The operation is marked as verifying, which enables
    /// CancelVerificationCommand.
    /// </summary>
    internal async Task VerifyFilesAsync()
    {
        if (!CanVerify || _release is null || SelectedRecipe is null || SelectedProfile is null) return;
        var release = _release;
        var recipe = SelectedRecipe.Recipe;
        var profileChoice = SelectedProfile;
        var operation = BeginOperation(CancellationToken.None, true);
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        var previousSummary = VerificationSummary;
        VerificationSummary = "Checking…";
        try
        {
            var resolution = await _resolver.ResolveAsync(release, recipe, profileChoice.Profile, operation.Cancellation.Token);
            // Also drops the result if the user picked another recipe or profile while the
            // resolver ran.
            if (!operation.IsCurrent() || SelectedRecipe?.Recipe != recipe || SelectedProfile != profileChoice) return;
            var existingRowIdentities = await RevalidateExistingBindingsAsync(profileChoice.Profile, operation.Cancellation.Token);
            if (!operation.IsCurrent()) return;
            _existingRowIdentities = existingRowIdentities;

            var catalog = await _catalogueService.GetIndexAsync(profileChoice.Profile, operation.Cancellation.Token);
            if (!operation.IsCurrent()) return;
            // The resolution is stored only after every step succeeds, so a partial check never
            // enables the full draft.
            _resolution = resolution;
            _selectedCreatorCatalogueNames = catalog.Items
                .Where(item => !item.Separator && !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => item.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            ApplyResolution(resolution);
            RefreshDraftOrPreview();
            // For example, five resolved entries with four verified give "4 found · 1 missing or
            // changed" and "1 mod option is missing or changed. Use the editor to replace or
            // remove it."
            var found = resolution.Entries.Count(entry => entry.IsVerified);
            var unavailable = resolution.Entries.Count - found;
            VerificationSummary = unavailable == 0
                ? $"{found} found"
                : $"{found} found · {unavailable} missing or changed";
            StatusMessage = unavailable == 0
                ? "All mod options in this recipe were found."
                : $"{unavailable} mod option{(unavailable == 1 ? " is" : "s are")} missing or changed. " +
                  $"Use the editor to replace or remove {(unavailable == 1 ? "it" : "them")}.";
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
            // IsCurrent fails once the token is cancelled, so a cancel of this still-newest
            // operation is recognised by its token source.
            if (!_disposed && ReferenceEquals(_activeOperation, operation.Cancellation))
            {
                // The summary shown before "Checking…" is put back, since the check did not
                // finish.
                StatusMessage = "Verification canceled.";
                VerificationSummary = previousSummary;
            }
        }
        catch (Exception)
        {
            if (operation.IsCurrent())
            {
                // Any other failure, including a cancellation not raised by this operation's
                // token, ends here.
                ErrorMessage = "Installed mods could not be checked.";
                VerificationSummary = "Check failed";
            }
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// Repeats the whole check instead of reusing an earlier resolution, so the editor always gets
    /// current file state. It returns null on every failure, on cancellation and when disabled, and
    /// a result only on success.
    /// </summary>
    internal async Task<GameplayRecipeBuilderResult?> CreateEditorResultAsync()
    {
        if (!CanOpenEditor || _release is null || SelectedRecipe is null || SelectedProfile is null) return null;
        var release = _release;
        var recipe = SelectedRecipe.Recipe;
        var profileChoice = SelectedProfile;
        var operation = BeginOperation(CancellationToken.None, true);
        ErrorMessage = string.Empty;
        StatusMessage = "Checking mod options…";
        try
        {
            var resolution = await _resolver.ResolveAsync(release, recipe, profileChoice.Profile, operation.Cancellation.Token);
            if (!operation.IsCurrent() || SelectedRecipe?.Recipe != recipe || SelectedProfile != profileChoice) return null;
            var existingRowIdentities = await RevalidateExistingBindingsAsync(profileChoice.Profile, operation.Cancellation.Token);
            if (!operation.IsCurrent()) return null;
            _existingRowIdentities = existingRowIdentities;
            var catalog = await _catalogueService.GetIndexAsync(profileChoice.Profile, operation.Cancellation.Token);
            if (!operation.IsCurrent()) return null;
            _selectedCreatorCatalogueNames = catalog.Items
                .Where(item => !item.Separator && !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => item.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _resolution = resolution;
            ApplyResolution(resolution);
            RefreshDraftOrPreview();
            // Null when the draft preconditions were not met or the draft service threw; the
            // preview's own error may also be set then.
            if (_draft is null)
            {
                ErrorMessage = "The recipe could not be prepared. Review it and try again.";
                return null;
            }

            // For schema version 2, any blocking issue other than unresolved entries or
            // unacknowledged settings stops here. Those three codes are left for the editor to
            // handle, and other schema versions skip this check.
            if (release.SchemaVersion == 2)
            {
                var blocking = _draft.Validation.BlockingIssues.FirstOrDefault(issue => issue.Code is not (
                    "selected_entry_unresolved" or "required_entry_unresolved" or "settings_not_acknowledged"));
                if (blocking is not null)
                {
                    ErrorMessage = blocking.Message;
                    return null;
                }
            }

            // The preset is cloned and the identity and binding collections are copied into new
            // instances, so later preview rebuilds cannot change the result. The cloned rows still
            // share their RecipeBinding objects. The flag is true unless the destination is a new
            // preset.
            var result = new GameplayRecipeBuilderResult(
                ClonePreset(_draft.Draft),
                release.ReleaseId,
                recipe.RecipeId,
                profileChoice.Profile,
                _draft.RowIdentities.ToArray(),
                new Dictionary<int, RecipeFileBinding>(_draft.BindingsByRowIndex),
                SelectedDestination?.IsNew != true,
                new GameplayRecipeEditorContext(release, recipe, resolution, profileChoice.Profile,
                    new HashSet<string>(_selectedCreatorCatalogueNames, StringComparer.OrdinalIgnoreCase)));
            StatusMessage = string.Empty;
            return result;
        }
        catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception)
        {
            if (operation.IsCurrent()) ErrorMessage = "The recipe could not be prepared for the editor.";
            return null;
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// The first family is selected while cascades are suppressed so its setter does not rebuild
    /// variants a second time. Variants are built afterwards without cancelling the active
    /// operation, because this runs inside the load operation that is applying the release.
    /// </summary>
    private void PopulateRecipes(GameplayRelease release)
    {
        _suppressSelectionChanges = true;
        try
        {
            Families.Clear();
            foreach (var family in release.Families ?? [])
            {
                Families.Add(new GameplayFamilyChoice(family));
            }
            SelectedFamily = Families.FirstOrDefault();
        }
        finally { _suppressSelectionChanges = false; }
        this.RaisePropertyChanged(nameof(HasFamilies));

        PopulateVariants(release, false);
    }

    /// <summary>
    /// Lists the recipes of the selected family, or of every family when none is selected, ordered
    /// by variant position. Each choice gets the variant count as its total. SelectRecipe is then
    /// called explicitly because the setter's cascade is suppressed here.
    /// </summary>
    private void PopulateVariants(GameplayRelease release, bool cancelActiveOperation)
    {
        _suppressSelectionChanges = true;
        try
        {
            Recipes.Clear();
            var variants = release.Recipes
                .Where(r => SelectedFamily is null || r.FamilyId == SelectedFamily.Family.FamilyId)
                .OrderBy(r => r.Variant.Position).ToArray();
            foreach (var recipe in variants)
            {
                Recipes.Add(new GameplayRecipeChoiceViewModel(recipe,
                    recipe.Variant.Position, variants.Length,
                    SelectedFamily?.Family.VariantAxis ?? string.Empty));
            }
            SelectedRecipe = Recipes.FirstOrDefault();
        }
        finally { _suppressSelectionChanges = false; }

        SelectRecipe(SelectedRecipe, cancelActiveOperation);
    }

    /// <summary>
    /// Offers only active profiles whose creator exactly matches the creator of some catalogue
    /// collection. They are ordered by sort priority, then case-insensitively by display name. A
    /// single profile is auto-selected without cascading, and InitializeAsync then configures
    /// collections itself.
    /// </summary>
    private void PopulateProfiles(IEnumerable<Profile> activeProfiles, IReadOnlyList<GameplayCollection> collections)
    {
        var supportedModders = collections.Select(collection => collection.ModderName).ToHashSet(StringComparer.Ordinal);
        Profiles.Clear();
        foreach (var profile in activeProfiles.Where(profile => supportedModders.Contains(profile.Creator))
            .OrderBy(profile => profile.SortPriority)
            .ThenBy(profile => profile.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            Profiles.Add(new GameplayBuilderProfileChoice(profile));
        }

        _suppressSelectionChanges = true;
        SelectedProfile = Profiles.Count == 1 ? Profiles[0] : null;
        _suppressSelectionChanges = false;
    }

    /// <summary>
    /// Lists the catalogue collections of the selected profile's creator, sorted by name, and
    /// auto-selects one only when it is the sole match. With the default true it first clears the
    /// loaded release, then loads the sole collection or asks the user to choose when there are
    /// several.
    /// </summary>
    private void ConfigureCollectionsForSelectedProfile(bool loadUniqueSelection = true)
    {
        if (loadUniqueSelection) ClearLoadedRelease();
        _suppressSelectionChanges = true;
        try
        {
            Collections.Clear();
            if (SelectedProfile is not null)
            {
                foreach (var collection in _catalogCollections.Where(collection => string.Equals(
                        collection.ModderName, SelectedProfile.Profile.Creator, StringComparison.Ordinal))
                    .OrderBy(collection => collection.DisplayName, StringComparer.OrdinalIgnoreCase))
                {
                    Collections.Add(new GameplayCollectionChoice(collection));
                }
            }

            SelectedCollection = Collections.Count == 1 ? Collections[0] : null;
            this.RaisePropertyChanged(nameof(HasMultipleCollections));
        }
        finally
        {
            _suppressSelectionChanges = false;
        }

        if (loadUniqueSelection && SelectedCollection is not null)
        {
            _ = LoadSelectedCollectionAsync(SelectedCollection);
        }
        else if (loadUniqueSelection && Collections.Count > 1)
        {
            StatusMessage = "Choose a recipe collection.";
        }
    }

    /// <summary>
    /// "Unassigned" is always first, with an empty value. Blank names are dropped, exact duplicates
    /// removed and the rest sorted case-insensitively. The selection here is not suppressed, so it
    /// rebuilds the preview.
    /// </summary>
    private void PopulateTargets(IEnumerable<string> targetFmmProfiles)
    {
        TargetProfiles.Clear();
        TargetProfiles.Add(new GameplayTargetChoice("Unassigned", string.Empty));
        foreach (var name in targetFmmProfiles.Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal).OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            TargetProfiles.Add(new GameplayTargetChoice(name, name));
        }
        SelectedTargetProfile = TargetProfiles[0];
    }

    /// <summary>
    /// An existing preset is offered first and cloned so no preview or revalidation touches the
    /// caller's object. "New preset" is always last. The first entry is selected without cascading,
    /// and the target and insertion choices are then set directly, without invalidating
    /// verification.
    /// </summary>
    private void PopulateDestinations(Preset? selectedPreset)
    {
        Destinations.Clear();
        if (selectedPreset is not null)
        {
            Destinations.Add(new GameplayDestinationChoice("Add to “" + selectedPreset.Name + "”", false,
                ClonePreset(selectedPreset)));
        }
        Destinations.Add(new GameplayDestinationChoice("New preset", true));
        _suppressSelectionChanges = true;
        SelectedDestination = Destinations[0];
        _suppressSelectionChanges = false;
        SelectTargetForDestination();
        RebuildInsertionChoices();
    }

    /// <summary>
    /// Recipe entries whose option id is missing from the release's options are skipped. Detaching
    /// the old handlers first stops discarded entries from rebuilding the preview. The method ends
    /// by invalidating verification, cancelling the active operation only when asked.
    /// </summary>
    private void SelectRecipe(GameplayRecipeChoiceViewModel choice, bool cancelActiveOperation = true)
    {
        foreach (var entry in RecipeEntries) entry.SelectionChanged -= OnEntrySelectionChanged;
        RecipeEntries.Clear();
        Settings.Clear();
        if (_release is not null && choice is not null)
        {
            var optionsById = _release.Options.ToDictionary(option => option.OptionId, StringComparer.Ordinal);
            foreach (var entry in choice.Recipe.Entries)
            {
                if (!optionsById.TryGetValue(entry.OptionId, out var option)) continue;
                var viewModel = new GameplayRecipeEntryViewModel(entry, option, _release.Source.ModderName);
                viewModel.SelectionChanged += OnEntrySelectionChanged;
                RecipeEntries.Add(viewModel);
            }
            foreach (var setting in choice.Recipe.Settings) Settings.Add(new GameplaySettingViewModel(setting));
        }

        TuningChoices.Clear();
        if (_release is not null && choice is not null)
        {
            foreach (var tuning in choice.Recipe.Tuning ?? [])
            {
                // Single throws if no recipe, or more than one, has the tuning's target id.
                var target = _release.Recipes.Single(r => r.RecipeId == tuning.TargetRecipeId);
                TuningChoices.Add(new GameplayTuningChoice(tuning, target,
                    GameplayRecipeTuningComparison.Describe(_release, choice.Recipe, target)));
            }
        }
        SelectedTuning = TuningChoices.FirstOrDefault();
        RefreshVariantDetail(choice);
        this.RaisePropertyChanged(nameof(HasTuning));
        SettingsAcknowledged = false;
        this.RaisePropertyChanged(nameof(RecipeSummary));
        this.RaisePropertyChanged(nameof(SelectedOptionCountText));
        this.RaisePropertyChanged(nameof(FooterSummary));
        InvalidateVerification(cancelActiveOperation: cancelActiveOperation);
    }

    /// <summary>
    /// Draws one meter segment per listed variant and fills those up to the chosen variant's
    /// position. For example, position 2 among four variants gives filled, filled, empty, empty. It
    /// also resets the copy label.
    /// </summary>
    private void RefreshVariantDetail(GameplayRecipeChoiceViewModel? choice)
    {
        AxisMeter.Clear();
        Strengths.Clear();
        Tradeoffs.Clear();
        if (choice is not null)
        {
            var filled = choice.Recipe.Variant.Position;
            for (var segment = 1; segment <= Recipes.Count; segment++)
            {
                AxisMeter.Add(new GameplayMeterSegmentViewModel(segment <= filled));
            }
            foreach (var point in choice.Recipe.Strengths) Strengths.Add(point);
            foreach (var point in choice.Recipe.Tradeoffs) Tradeoffs.Add(point);
        }
        this.RaisePropertyChanged(nameof(SelectedVariantTitle));
        this.RaisePropertyChanged(nameof(VariantDifference));
        this.RaisePropertyChanged(nameof(VariantSubtitle));
        this.RaisePropertyChanged(nameof(SettingsCountText));
        this.RaisePropertyChanged(nameof(SettingsFootnote));
        this.RaisePropertyChanged(nameof(HasSettingsFootnote));
        this.RaisePropertyChanged(nameof(SettingsChecklistText));
        CopyChecklistLabel = CopyChecklistIdleLabel;
    }

    private const string CopyChecklistIdleLabel = "Copy checklist";
    /// <summary>
    /// Timer that restores the copy label after a successful copy; a newer copy cancels it.
    /// </summary>
    private CancellationTokenSource? _copyChecklistReset;

    /// <summary>
    /// Does nothing without a clipboard or settings. A successful copy shows "Copied" for 1.5
    /// seconds, and a newer copy cancels the earlier timer so the older one cannot reset the newer
    /// label. A failure shows "Copy failed" until the next copy or recipe change. Resuming on the
    /// captured context keeps the label updates on the original thread.
    /// </summary>
    private async Task CopySettingsChecklistAsync()
    {
        var text = SettingsChecklistText;
        if (_clipboard is null || string.IsNullOrEmpty(text)) return;
        try { await _clipboard.SetTextAsync(text).ConfigureAwait(true); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A pending reset from an earlier copy is cancelled so it cannot replace this label.
            _copyChecklistReset?.Cancel();
            CopyChecklistLabel = "Copy failed";
            return;
        }
        CopyChecklistLabel = "Copied";
        _copyChecklistReset?.Cancel();
        _copyChecklistReset?.Dispose();
        var cts = new CancellationTokenSource();
        _copyChecklistReset = cts;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(1.5), cts.Token).ConfigureAwait(true);
            CopyChecklistLabel = CopyChecklistIdleLabel;
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Shows three pills: curation kind ("creator" shows CREATOR, anything else COMMUNITY),
    /// playtest state and endorsement. The second argument is true only for UNPLAYTESTED.
    /// </summary>
    private void RefreshProvenancePills()
    {
        ProvenancePills.Clear();
        if (_release is null) return;
        var curation = _release.Curation;
        ProvenancePills.Add(new GameplayPillViewModel(
            curation.Kind == "creator" ? "CREATOR" : "COMMUNITY", false));
        ProvenancePills.Add(new GameplayPillViewModel(
            curation.Playtested ? "PLAYTESTED" : "UNPLAYTESTED", !curation.Playtested));
        ProvenancePills.Add(new GameplayPillViewModel(
            curation.CreatorEndorsed ? "ENDORSED" : "NOT ENDORSED", false));
    }

    /// <summary>
    /// Toggling an optional entry changes the counts, the footer and the previewed rows.
    /// </summary>
    private void OnEntrySelectionChanged(object? sender, EventArgs e)
    {
        this.RaisePropertyChanged(nameof(SelectedOptionCountText));
        this.RaisePropertyChanged(nameof(FooterSummary));
        RefreshDraftOrPreview();
    }

    /// <summary>
    /// Picks the target stored on the destination preset. A new preset has an empty name, which
    /// matches "Unassigned". A stored name missing from the list is added; for example "Career"
    /// becomes "Career (stored)".
    /// </summary>
    private void SelectTargetForDestination()
    {
        var name = SelectedDestination?.DestinationPreset?.TargetFmmProfile ?? string.Empty;
        var target = TargetProfiles.FirstOrDefault(choice =>
            string.Equals(choice.Value, name, StringComparison.Ordinal));
        if (target is null && !string.IsNullOrWhiteSpace(name))
        {
            target = new GameplayTargetChoice(name + " (stored)", name);
            TargetProfiles.Add(target);
        }
        SelectedTargetProfile = target ?? TargetProfiles.FirstOrDefault();
        this.RaisePropertyChanged(nameof(CanChooseTarget));
    }

    /// <summary>
    /// Beginning and End are always offered. Swapping appears only when the destination preset has
    /// at least one non-separator row. Each rebuild resets the choice to End.
    /// </summary>
    private void RebuildInsertionChoices()
    {
        InsertionChoices.Clear();
        InsertionChoices.Add(new GameplayInsertionChoice("Beginning", GameplayRecipeInsertionPoint.Beginning));
        var end = new GameplayInsertionChoice("End", GameplayRecipeInsertionPoint.End);
        InsertionChoices.Add(end);
        var preset = SelectedDestination?.DestinationPreset;
        if (preset is not null && preset.Options.Any(option => !option.Separator))
        {
            InsertionChoices.Add(new GameplayInsertionChoice("Swap this creator's mods",
                GameplayRecipeInsertionPoint.SwapSelectedCreator));
        }
        SelectedInsertion = end;
    }

    public bool IsSwapping => SelectedInsertion?.InsertionPoint.Kind == GameplayRecipeInsertionKind.SwapSelectedCreator;

    /// <summary>
    /// Drops the resolution, draft, catalogue names and per-entry verification marks. It then
    /// rebuilds the preview, which falls back to the preliminary one because no resolution remains.
    /// </summary>
    private void InvalidateVerification(string status = "", bool cancelActiveOperation = true)
    {
        if (cancelActiveOperation) _activeOperation?.Cancel();
        _resolution = null;
        _draft = null;
        _selectedCreatorCatalogueNames = EmptyNames();
        foreach (var entry in RecipeEntries) entry.ClearVerification();
        VerificationSummary = "Not checked";
        ValidationIssues.Clear();
        RaiseValidationStateChanged();
        StatusMessage = status;
        ErrorMessage = string.Empty;
        RefreshDraftOrPreview();
        RaiseActionStateChanged();
    }

    /// <summary>
    /// Matches resolved entries to recipe entries by option id, keeping the first resolution per
    /// id; an entry with no match receives null.
    /// </summary>
    private void ApplyResolution(GameplayRecipeResolution resolution)
    {
        var byOption = resolution.Entries
            .GroupBy(entry => entry.OptionId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        foreach (var entry in RecipeEntries)
        {
            _ = byOption.TryGetValue(entry.OptionId, out var resolved);
            entry.ApplyResolution(resolved);
        }
    }

    /// <summary>
    /// These three codes are left out of the issue list, the same set the schema-2 check in
    /// CreateEditorResultAsync lets through.
    /// </summary>
    private static bool IsUsefulAdvisory(GameplayValidationIssue issue) => issue.Code is not (
        "selected_entry_unresolved" or "required_entry_unresolved" or "settings_not_acknowledged");

    /// <summary>
    /// A full draft is built only once a check has produced a resolution and an insertion is
    /// chosen; otherwise, or if the service throws, the preliminary preview is shown. The
    /// destination is cloned so the draft service cannot change the destination choice's preset,
    /// and existing row identities are sent only when that preset exists.
    /// </summary>
    private void RefreshDraftOrPreview()
    {
        _draft = null;
        ValidationIssues.Clear();
        if (_release is not null && SelectedRecipe is not null && _resolution is not null && SelectedInsertion is not null)
        {
            try
            {
                var request = new GameplayRecipeDraftRequest(_release, SelectedRecipe.Recipe, _resolution)
                {
                    DestinationPreset = SelectedDestination?.DestinationPreset is { } destination
                        ? ClonePreset(destination)
                        : null,
                    InsertionPoint = SelectedInsertion.InsertionPoint,
                    NewPresetTargetFmmProfile = SelectedTargetProfile?.Value ?? string.Empty,
                    SelectedOptionalOptionIds = [.. RecipeEntries
                        .Where(entry => !entry.IsRequired && entry.IsSelected)
                        .Select(entry => entry.OptionId)],
                    ExistingRowIdentities = SelectedDestination?.DestinationPreset is null
                        ? [] : _existingRowIdentities,
                    SelectedCreatorCatalogueNames = _selectedCreatorCatalogueNames,
                    SettingsAcknowledged = true
                };
                _draft = _draftService.Build(request);
                // A draft for a new preset is always labelled community curated.
                if (SelectedDestination?.IsNew == true) _draft.Draft.Curator = "Community curated";
                _removedRowCount = _draft.RemovedCount;
                this.RaisePropertyChanged(nameof(RemovedRowCount));
                this.RaisePropertyChanged(nameof(FooterSummary));
                RefreshCombinedRows(_draft.Draft, _draft.InsertedStartIndex, _draft.InsertedCount);
                foreach (var issue in _draft.Validation.Issues.Where(IsUsefulAdvisory)) ValidationIssues.Add(new GameplayValidationIssueViewModel(issue));
            }
            catch (Exception)
            {
                ErrorMessage = "The combined preset preview could not be built.";
                RefreshPreliminaryPreview();
            }
        }
        else RefreshPreliminaryPreview();
        RaiseValidationStateChanged();
        RaiseActionStateChanged();
    }

    /// <summary>
    /// Approximates the result before any check: required and selected options become plain rows by
    /// the release's creator. For example, with five rows, swap indices [1, 3] and two selected
    /// options, row 3 is removed, then row 1, and both new rows go in at index 1 and are
    /// highlighted.
    /// </summary>
    private void RefreshPreliminaryPreview()
    {
        var preset = SelectedDestination?.DestinationPreset is { } destination
            ? ClonePreset(destination)
            : new Preset
            {
                Name = SelectedRecipe?.Recipe.Title ?? string.Empty,
                Curator = "Community curated",
                Description = SelectedRecipe?.Recipe.Summary ?? string.Empty,
                TargetFmmProfile = SelectedTargetProfile?.Value ?? string.Empty
            };
        if (_release is null || SelectedRecipe is null)
        {
            _removedRowCount = 0;
            this.RaisePropertyChanged(nameof(RemovedRowCount));
            this.RaisePropertyChanged(nameof(FooterSummary));
            RefreshCombinedRows(preset, -1, 0);
            return;
        }
        var optionsById = _release.Options.ToDictionary(option => option.OptionId, StringComparer.Ordinal);
        var selected = RecipeEntries.Where(entry => entry.IsRequired || entry.IsSelected)
            .Select(entry => optionsById.GetValueOrDefault(entry.OptionId))
            .Where(option => option is not null)
            .Select(option => new ModOption { Name = option!.Name, Modder = _release.Source.ModderName })
            .ToArray();
        var removed = IsSwapping
            ? GameplayRecipeDraftService.SelectedCreatorRowIndices(preset, _release.Source.ModderName,
                _selectedCreatorCatalogueNames)
            : Array.Empty<int>();
        // Removes from the last listed index to the first, so earlier indices still point at their
        // rows when the list is ascending.
        for (var index = removed.Count - 1; index >= 0; index--) preset.Options.RemoveAt(removed[index]);
        _removedRowCount = removed.Count;
        this.RaisePropertyChanged(nameof(RemovedRowCount));
        this.RaisePropertyChanged(nameof(FooterSummary));
        // Swapped rows go where the first removed row was; otherwise the insertion choice decides.
        var insertionIndex = removed.Count > 0 ? removed[0] : ResolvePreviewInsertionIndex(preset.Options.Count);
        preset.Options.InsertRange(insertionIndex, selected);
        RefreshCombinedRows(preset, insertionIndex, selected.Length);
    }

    /// <summary>
    /// Rechecks every non-separator row of the destination preset against the profile and writes
    /// verified bindings back onto those rows. No destination gives an empty list. Each identity
    /// keeps the Required flag recorded for the same row index earlier.
    /// </summary>
    private async Task<IReadOnlyList<GameplayPresetRowIdentity>> RevalidateExistingBindingsAsync(
        Profile profile,
        CancellationToken cancellationToken)
    {
        var destination = SelectedDestination?.DestinationPreset;
        if (destination is null) return [];
        // Keyed by row index, keeping the first identity seen for each index.
        var priorByRow = _existingRowIdentities.GroupBy(identity => identity.RowIndex)
            .ToDictionary(group => group.Key, group => group.First());
        var identities = new List<GameplayPresetRowIdentity>();
        for (var index = 0; index < destination.Options.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var option = destination.Options[index];
            if (option.Separator) continue;
            // For schema 2, a row with no creator or the release's creator, and no binding from
            // another creator, is matched by exact name against the release's options. Only a
            // unique match is rebound and checked.
            if (_release?.SchemaVersion == 2 && SelectedRecipe is not null
                && (string.IsNullOrWhiteSpace(option.Modder)
                    || string.Equals(option.Modder, _release.Source.ModderName, StringComparison.OrdinalIgnoreCase))
                && (option.RecipeBinding is null
                    || string.Equals(option.RecipeBinding.ModderName, _release.Source.ModderName, StringComparison.OrdinalIgnoreCase)))
            {
                var candidates = _release.Options.Where(candidate => string.Equals(
                    candidate.Name, option.Name, StringComparison.Ordinal)).ToArray();
                if (candidates.Length == 1)
                {
                    var current = candidates[0];
                    var candidateBinding = new RecipeFileBinding(_release.ReleaseId, SelectedRecipe.Recipe.RecipeId, current.OptionId,
                        _resolver.GetProfileIdentity(profile), current.File.RelativePath,
                        current.File.Sha256, current.File.SizeBytes, current.Name, _release.Source.ModderName);
                    var candidateResult = await _resolver.RevalidateBindingAsync(profile, candidateBinding, cancellationToken);
                    // An unverified candidate does not replace the row's stored binding, but the
                    // row is still recorded as unverified.
                    if (candidateResult.IsVerified) option.RecipeBinding = candidateResult.Binding;
                    var requiredCandidate = priorByRow.GetValueOrDefault(index)?.Required == true;
                    identities.Add(new GameplayPresetRowIdentity(index, current.OptionId,
                        GameplayPresetRowKind.SelectedCreator, candidateResult.IsVerified, requiredCandidate));
                    continue;
                }
            }
            var binding = option.RecipeBinding;
            if (binding is null)
            {
                // A row with no binding keeps its earlier identity, marked unverified, and is
                // dropped if it had none.
                if (priorByRow.TryGetValue(index, out var prior))
                    identities.Add(prior with { Verified = false });
                continue;
            }
            if (_release is not null && !string.Equals(binding.ModderName, _release.Source.ModderName, StringComparison.OrdinalIgnoreCase))
            {
                // A binding from another creator is not checked and is recorded as an external,
                // unverified row.
                identities.Add(new GameplayPresetRowIdentity(index, null, GameplayPresetRowKind.External, false,
                    priorByRow.GetValueOrDefault(index)?.Required == true));
                continue;
            }
            var result = await _resolver.RevalidateBindingAsync(profile, binding, cancellationToken);
            // A missing binding in the result keeps the old one, so the row never loses its
            // binding.
            option.RecipeBinding = result.Binding ?? binding;
            identities.Add(new GameplayPresetRowIdentity(index, binding.OptionId,
                GameplayPresetRowKind.SelectedCreator, result.IsVerified,
                priorByRow.GetValueOrDefault(index)?.Required == true));
        }
        return identities;
    }

    /// <summary>
    /// Beginning maps to 0. End, and a swap that removed nothing, append after the last row.
    /// </summary>
    private int ResolvePreviewInsertionIndex(int rowCount)
    {
        if (SelectedInsertion?.InsertionPoint.Kind == GameplayRecipeInsertionKind.Beginning) return 0;
        return rowCount;
    }

    /// <summary>
    /// Reports the stored count only while swapping, and zero otherwise.
    /// </summary>
    public int RemovedRowCount => IsSwapping ? _removedRowCount : 0;
    private int _removedRowCount;

    /// <summary>
    /// Numbers non-separator rows counting down from their total, and separators get 0. For
    /// example, [A, separator, B, C] gives 3, 0, 2, 1. Rows in the inserted range are flagged, and
    /// a start of -1 with count 0 flags none.
    /// </summary>
    private void RefreshCombinedRows(Preset preset, int insertedStartIndex, int insertedCount)
    {
        CombinedRows.Clear();
        var editorNumber = preset.Options.Count(option => !option.Separator);
        for (var index = 0; index < preset.Options.Count; index++)
        {
            var option = preset.Options[index];
            var inserted = index >= insertedStartIndex && index < insertedStartIndex + insertedCount;
            CombinedRows.Add(new GameplayCombinedRowViewModel(option, option.Separator ? 0 : editorNumber--, inserted));
        }
        this.RaisePropertyChanged(nameof(CombinedCountText));
    }

    /// <summary>
    /// Cancels any earlier operation and links the new token to disposal, to the gate being
    /// disabled and to the caller. IsCurrent holds only while not disposed, this source is still
    /// active, no newer operation began, the gate generation is unchanged, the gate is enabled and
    /// this token is not cancelled.
    /// </summary>
    private OperationContext BeginOperation(CancellationToken callerToken, bool verifying)
    {
        _activeOperation?.Cancel();
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token, _gate.DisabledToken, callerToken);
        _activeOperation = cancellation;
        var sequence = ++_operationSequence;
        var generation = _gate.Generation;
        IsVerifying = verifying;
        IsBusy = true;
        return new OperationContext(cancellation,
            () => !_disposed && ReferenceEquals(_activeOperation, cancellation)
                && sequence == _operationSequence && generation == _gate.Generation
                && _gate.IsEnabled && !cancellation.IsCancellationRequested);
    }

    /// <summary>
    /// Always disposes the token source, but clears the busy flags only when this is still the
    /// active operation, so a superseded operation cannot end a newer one's busy state.
    /// </summary>
    private void EndOperation(OperationContext operation)
    {
        if (!ReferenceEquals(_activeOperation, operation.Cancellation))
        {
            operation.Cancellation.Dispose();
            return;
        }
        _activeOperation = null;
        if (!_disposed)
        {
            IsVerifying = false;
            IsBusy = false;
        }
        operation.Cancellation.Dispose();
    }

    /// <summary>
    /// Cancels whichever operation is active, not only a check.
    /// </summary>
    private void CancelVerification() => _activeOperation?.Cancel();

    /// <summary>
    /// Cancels at once when the gate is found disabled and schedules the reset on the main-thread
    /// scheduler. If the gate was re-enabled before that runs, the message says it restarted.
    /// Events while the gate is enabled change nothing.
    /// </summary>
    private void OnGateChanged(object? sender, EventArgs e)
    {
        var wasDisabled = !_gate.IsEnabled;
        if (wasDisabled) _activeOperation?.Cancel();
        _ = RxApp.MainThreadScheduler.Schedule(() =>
        {
            if (_disposed || !wasDisabled) return;
            ResetContent();
            StatusMessage = _gate.IsEnabled
                ? "Gameplay Recipes was restarted. Open it again to load the latest recipes."
                : "Gameplay Recipes is turned off for this session.";
        });
    }

    /// <summary>
    /// Returns the builder to its uninitialized state. Selection fields are cleared directly rather
    /// than through setters, so no cascades, loads or previews run during the reset.
    /// </summary>
    private void ResetContent()
    {
        _activeOperation?.Cancel();
        _release = null;
        _resolution = null;
        _draft = null;
        _catalogCollections = [];
        _suppliedExistingRowIdentities = null;
        _existingRowIdentities = [];
        _selectedCreatorCatalogueNames = EmptyNames();
        Recipes.Clear();
        Families.Clear();
        TuningChoices.Clear();
        SelectedTuning = null;
        _selectedFamily = null;
        this.RaisePropertyChanged(nameof(SelectedFamily));
        this.RaisePropertyChanged(nameof(HasFamilies));
        Profiles.Clear();
        Collections.Clear();
        Destinations.Clear();
        TargetProfiles.Clear();
        InsertionChoices.Clear();
        foreach (var entry in RecipeEntries) entry.SelectionChanged -= OnEntrySelectionChanged;
        RecipeEntries.Clear();
        Settings.Clear();
        CombinedRows.Clear();
        ValidationIssues.Clear();
        _selectedProfile = null;
        _selectedCollection = null;
        this.RaisePropertyChanged(nameof(SelectedProfile));
        this.RaisePropertyChanged(nameof(SelectedCollection));
        this.RaisePropertyChanged(nameof(HasMultipleCollections));
        IsInitialized = false;
        SettingsAcknowledged = false;
        VerificationSummary = "Not checked";
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        RaiseValidationStateChanged();
    }

    /// <summary>
    /// Raised after any change that feeds the Can* values, so bound commands and controls
    /// re-evaluate.
    /// </summary>
    private void RaiseActionStateChanged()
    {
        this.RaisePropertyChanged(nameof(CanSelectTuning));
        this.RaisePropertyChanged(nameof(CanVerify));
        this.RaisePropertyChanged(nameof(CanOpenEditor));
        this.RaisePropertyChanged(nameof(CanChooseTarget));
    }

    /// <summary>
    /// CanOpenEditor is raised here too because validation changes happen alongside preview
    /// rebuilds.
    /// </summary>
    private void RaiseValidationStateChanged()
    {
        this.RaisePropertyChanged(nameof(HasValidationIssues));
        this.RaisePropertyChanged(nameof(CanOpenEditor));
    }

    /// <summary>
    /// Creates one unverified, not-required identity for each row that carries a binding;
    /// separators count in the row index. A binding from the given creator (case-insensitive) keeps
    /// its option id as SelectedCreator, and any other binding becomes External with no option id.
    /// </summary>
    private static IReadOnlyList<GameplayPresetRowIdentity> BuildExistingBindingIdentities(Preset? preset, string selectedModder)
    {
        if (preset is null) return [];
        return [.. preset.Options.Select((option, index) => (option, index))
            .Where(item => item.option.RecipeBinding is not null)
            .Select(item => new GameplayPresetRowIdentity(
                item.index,
                string.Equals(item.option.RecipeBinding!.ModderName, selectedModder, StringComparison.OrdinalIgnoreCase)
                    ? item.option.RecipeBinding.OptionId
                    : null,
                string.Equals(item.option.RecipeBinding!.ModderName, selectedModder, StringComparison.OrdinalIgnoreCase)
                    ? GameplayPresetRowKind.SelectedCreator
                    : GameplayPresetRowKind.External, false, false))];
    }

    /// <summary>
    /// Builds a new preset and new row objects, but each RecipeBinding reference is shared with the
    /// source.
    /// </summary>
    private static Preset ClonePreset(Preset source) => new()
    {
        Name = source.Name,
        Curator = source.Curator,
        Description = source.Description,
        TargetFmmProfile = source.TargetFmmProfile,
        Options = [.. source.Options.Select(CloneOption)]
    };

    private static ModOption CloneOption(ModOption source) => new()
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
        RecipeBinding = source.RecipeBinding
    };

    /// <summary>
    /// Returns a new case-insensitive set on each call, so no caller shares or mutates another's
    /// set.
    /// </summary>
    private static IReadOnlySet<string> EmptyNames() =>
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The disposed flag is set first, so callbacks still in flight see it and apply nothing.
    /// Cancelling the lifetime source cancels every linked operation. Repeated disposal of a token
    /// source is allowed, so a later EndOperation on the same one is harmless.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _gate.Changed -= OnGateChanged;
        _lifetime.Cancel();
        _activeOperation?.Cancel();
        foreach (var entry in RecipeEntries) entry.SelectionChanged -= OnEntrySelectionChanged;
        _subscriptions.Dispose();
        _activeOperation?.Dispose();
        _copyChecklistReset?.Cancel();
        _copyChecklistReset?.Dispose();
        _lifetime.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Pairs an operation's token source with its freshness check; both are produced by
    /// BeginOperation.
    /// </summary>
    private sealed record OperationContext(
        CancellationTokenSource Cancellation,
        Func<bool> IsCurrent);
}
