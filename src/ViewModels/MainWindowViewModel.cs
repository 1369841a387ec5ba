using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using FCModHub.Helpers;
using FCModHub.Models;
using FCModHub.Services;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace FCModHub.ViewModels;

/// <summary>
/// View model of the main window: the preset list, the selected preset's mods processed against
/// the active modder profiles, the target FMM profile, and the commands whose dialogs the window
/// opens. Preset list entries are the preset file names, without ".json", as
/// IPresetLibraryService.GetAvailablePresetsAsync returns them.
/// </summary>
public class MainWindowViewModel : ViewModelBase, IDisposable
{
    private readonly ILogger<MainWindowViewModel> _logger;
    private readonly IPathService _pathService;
    private readonly ISettingsService _settingsService;
    private readonly IProfileService _profileService;
    private readonly IPresetLibraryService _presetLibraryService;
    private readonly IFmmProfileDiscoveryService _fmmProfileDiscoveryService;
    private readonly IFmmService _fmmService;
    private readonly IPresetImportExportService _presetImportExportService;
    private readonly IModStorageService _modStorageService;
    private readonly IFileSystemService _fileSystemService;
    private readonly IDialogService _dialogService;
    private readonly IExperimentalFeatureGate _experimentalFeatureGate;
    private readonly GameDefinition _game;
    private readonly CompositeDisposable _disposables = new();
    private readonly ObservableAsPropertyHelper<bool> _isExperimentalEnabled;

    private string? _selectedPreset;
    private ModOptionViewModel? _selectedMod;
    private ModProjectViewModel? _selectedModProject;
    private ModFileViewModel? _selectedModFile;
    private string? _selectedFmmProfile;
    private GameDefinition _selectedGame;
    private string _statusText = "Loading presets...";
    private bool _isBusy;
    private bool _isDetailsPanelVisible;
    private bool _isDetailsPanelExpanded;
    // Counts preset loads, so a load that a newer selection overtook drops its result.
    private int _presetLoadVersion;
    // Set while PresetList or AvailableFmmProfiles is rebuilt: a list control writes null back
    // when its items are cleared, and that write must not change the selection.
    private bool _replacingPresetList;
    private bool _replacingFmmProfiles;

    public MainWindowViewModel(
        ILogger<MainWindowViewModel> logger,
        IPathService pathService,
        ISettingsService settingsService,
        IProfileService profileService,
        IPresetLibraryService presetLibraryService,
        IFmmProfileDiscoveryService fmmProfileDiscoveryService,
        IFmmService fmmService,
        IPresetImportExportService presetImportExportService,
        IModStorageService modStorageService,
        IFileSystemService fileSystemService,
        IDialogService dialogService,
        IExperimentalFeatureGate experimentalFeatureGate,
        IGameplayBuilderFeatureGate gameplayBuilderFeatureGate,
        GameRegistry gameRegistry,
        GameDefinition game)
    {
        _logger = logger;
        _pathService = pathService;
        _settingsService = settingsService;
        _profileService = profileService;
        _presetLibraryService = presetLibraryService;
        _fmmProfileDiscoveryService = fmmProfileDiscoveryService;
        _fmmService = fmmService;
        _presetImportExportService = presetImportExportService;
        _modStorageService = modStorageService;
        _fileSystemService = fileSystemService;
        _dialogService = dialogService;
        _experimentalFeatureGate = experimentalFeatureGate;
        _game = game;
        _selectedGame = game;
        Games = gameRegistry.Games;

        var hasSelectedPreset = this.WhenAnyValue(x => x.SelectedPreset)
            .Select(name => !string.IsNullOrEmpty(name));
        var hasPresets = Observable.FromEventPattern(PresetList, nameof(PresetList.CollectionChanged))
            .Select(_ => PresetList.Count > 0)
            .StartWith(PresetList.Count > 0);
        var canApply = this.WhenAnyValue(x => x.SelectedPreset, x => x.IsBusy,
            (name, busy) => !string.IsNullOrEmpty(name) && !busy);
        var canOpenMod = this.WhenAnyValue(x => x.SelectedMod)
            .Select(mod => mod?.Mod.Status == ModStatus.Copied && !string.IsNullOrEmpty(mod.Mod.SourcePath));

        // These commands only announce the request: the window subscribes to them and opens the
        // dialogs, then hands the results back through the methods below.
        NewPresetCommand = ReactiveCommand.Create(() => { }).DisposeWith(_disposables);
        EditPresetCommand = ReactiveCommand.Create(() => { }, hasSelectedPreset).DisposeWith(_disposables);
        DeletePresetCommand = ReactiveCommand.CreateFromTask(DeletePresetAsync, hasSelectedPreset).DisposeWith(_disposables);
        MergePresetsCommand = ReactiveCommand.Create(() => { }, hasPresets).DisposeWith(_disposables);
        ChangeProfileCommand = ReactiveCommand.Create(() => { }).DisposeWith(_disposables);
        SettingsCommand = ReactiveCommand.Create(() => { }).DisposeWith(_disposables);
        ApplyModsCommand = ReactiveCommand.Create(() => { }, canApply).DisposeWith(_disposables);
        ClearFmmModsCommand = ReactiveCommand.CreateFromTask(ClearFmmModsAsync,
            this.WhenAnyValue(x => x.IsBusy, busy => !busy)).DisposeWith(_disposables);
        OpenSelectedModCommand = ReactiveCommand.Create(OpenSelectedMod, canOpenMod).DisposeWith(_disposables);
        ImportPresetFromFileCommand = ReactiveCommand.CreateFromTask(ImportPresetFromFileAsync).DisposeWith(_disposables);
        ImportPresetFromClipboardCommand = ReactiveCommand.CreateFromTask(ImportPresetFromClipboardAsync).DisposeWith(_disposables);
        ExportPresetToFileCommand = ReactiveCommand.CreateFromTask(ExportPresetToFileAsync, hasSelectedPreset).DisposeWith(_disposables);
        ExportPresetToClipboardCommand = ReactiveCommand.CreateFromTask(ExportPresetToClipboardAsync, hasSelectedPreset).DisposeWith(_disposables);

        // The experimental commands follow their feature gates. The gates can only be switched on
        // when ReleasePolicy allows experimental features, which this build does not, so these
        // commands never become executable here.
        var experimentalEnabled = GateEnabled(
            () => experimentalFeatureGate.IsEnabled,
            handler => experimentalFeatureGate.Changed += handler,
            handler => experimentalFeatureGate.Changed -= handler);
        var gameplayBuilderEnabled = GateEnabled(
            () => gameplayBuilderFeatureGate.IsEnabled,
            handler => gameplayBuilderFeatureGate.Changed += handler,
            handler => gameplayBuilderFeatureGate.Changed -= handler);
        _isExperimentalEnabled = experimentalEnabled
            .ToProperty(this, x => x.IsExperimentalEnabled)
            .DisposeWith(_disposables);
        SharePresetByCodeCommand = ReactiveCommand.Create(() => { },
            experimentalEnabled.CombineLatest(hasSelectedPreset, (enabled, selected) => enabled && selected))
            .DisposeWith(_disposables);
        ImportPresetByCodeCommand = ReactiveCommand.Create(() => { }, experimentalEnabled).DisposeWith(_disposables);
        MySharedCodesCommand = ReactiveCommand.Create(() => { }, experimentalEnabled).DisposeWith(_disposables);
        GameplayRecipeBuilderCommand = ReactiveCommand.Create(() => { }, gameplayBuilderEnabled).DisposeWith(_disposables);

        this.WhenAnyValue(x => x.SelectedMod)
            .Subscribe(UpdateSelectedModDetails)
            .DisposeWith(_disposables);
        Observable.FromEventPattern(AvailableFmmProfiles, nameof(AvailableFmmProfiles.CollectionChanged))
            .Subscribe(_ => this.RaisePropertyChanged(nameof(CanSelectFmmProfile)))
            .DisposeWith(_disposables);

        Initialization = InitializeAsync();
    }

    /// <summary>
    /// Raised when the user picks another game. App builds the new workspace and window, and calls
    /// <see cref="ReportGameSwitchFailure"/> when that fails.
    /// </summary>
    public event Action<GameDefinition>? GameSwitchRequested;

    /// <summary>
    /// The startup load of settings, profiles, FMM profiles and the preset list.
    /// </summary>
    internal Task Initialization { get; }

    public ObservableCollection<string> PresetList { get; } = new();
    public ObservableCollection<ModOptionViewModel> ModList { get; } = new();
    public ObservableCollection<Profile> ActiveProfiles { get; } = new();

    /// <summary>
    /// FMM profile names of this game, as FIFA Mod Manager.json lists them.
    /// </summary>
    public ObservableCollection<string> AvailableFmmProfiles { get; } = new();

    /// <summary>
    /// The target profile picker's items: the same collection as AvailableFmmProfiles.
    /// </summary>
    public ObservableCollection<string> FmmProfiles => AvailableFmmProfiles;

    public IReadOnlyList<GameDefinition> Games { get; }

    public Interaction<FilePickerOpenOptions, IStorageFile?> ShowOpenFileDialogInteraction { get; } = new();
    public Interaction<FilePickerSaveOptions, IStorageFile?> ShowSaveFileDialogInteraction { get; } = new();

    public ReactiveCommand<Unit, Unit> NewPresetCommand { get; }
    public ReactiveCommand<Unit, Unit> EditPresetCommand { get; }
    public ReactiveCommand<Unit, Unit> DeletePresetCommand { get; }
    public ReactiveCommand<Unit, Unit> MergePresetsCommand { get; }
    public ReactiveCommand<Unit, Unit> ChangeProfileCommand { get; }
    public ReactiveCommand<Unit, Unit> SettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyModsCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearFmmModsCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenSelectedModCommand { get; }
    public ReactiveCommand<Unit, Unit> ImportPresetFromFileCommand { get; }
    public ReactiveCommand<Unit, Unit> ImportPresetFromClipboardCommand { get; }
    public ReactiveCommand<Unit, Unit> ExportPresetToFileCommand { get; }
    public ReactiveCommand<Unit, Unit> ExportPresetToClipboardCommand { get; }
    public ReactiveCommand<Unit, Unit> SharePresetByCodeCommand { get; }
    public ReactiveCommand<Unit, Unit> ImportPresetByCodeCommand { get; }
    public ReactiveCommand<Unit, Unit> MySharedCodesCommand { get; }
    public ReactiveCommand<Unit, Unit> GameplayRecipeBuilderCommand { get; }

    /// <summary>
    /// Selecting a preset loads it and fills ModList; a null or empty name empties the list.
    /// </summary>
    public string? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            if (_replacingPresetList || string.Equals(_selectedPreset, value, StringComparison.Ordinal))
                return;
            this.RaiseAndSetIfChanged(ref _selectedPreset, value);
            this.RaisePropertyChanged(nameof(ActiveFileName));
            this.RaisePropertyChanged(nameof(CanSelectFmmProfile));
            PresetLoading = LoadSelectedPresetAsync();
        }
    }

    /// <summary>
    /// The load that the latest change of SelectedPreset started.
    /// </summary>
    internal Task PresetLoading { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The header's name of the preset file on show.
    /// </summary>
    public string ActiveFileName => SelectedPreset ?? string.Empty;

    public ModOptionViewModel? SelectedMod
    {
        get => _selectedMod;
        set => this.RaiseAndSetIfChanged(ref _selectedMod, value);
    }

    /// <summary>
    /// The active profile whose content root holds the selected mod's file.
    /// </summary>
    public ModProjectViewModel? SelectedModProject
    {
        get => _selectedModProject;
        private set => this.RaiseAndSetIfChanged(ref _selectedModProject, value);
    }

    public ModFileViewModel? SelectedModFile
    {
        get => _selectedModFile;
        private set => this.RaiseAndSetIfChanged(ref _selectedModFile, value);
    }

    public bool IsDetailsPanelVisible
    {
        get => _isDetailsPanelVisible;
        set => this.RaiseAndSetIfChanged(ref _isDetailsPanelVisible, value);
    }

    public bool IsDetailsPanelExpanded
    {
        get => _isDetailsPanelExpanded;
        set => this.RaiseAndSetIfChanged(ref _isDetailsPanelExpanded, value);
    }

    /// <summary>
    /// The selected preset's target FMM profile. A pick by the user is saved into the preset
    /// file; values set while loading or refreshing are not.
    /// </summary>
    public string? SelectedFmmProfile
    {
        get => _selectedFmmProfile;
        set
        {
            if (_replacingFmmProfiles || string.Equals(_selectedFmmProfile, value, StringComparison.Ordinal))
                return;
            this.RaiseAndSetIfChanged(ref _selectedFmmProfile, value);
            if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(SelectedPreset))
                _ = SaveTargetFmmProfileAsync(SelectedPreset, value);
        }
    }

    public bool CanSelectFmmProfile => !string.IsNullOrEmpty(SelectedPreset) && AvailableFmmProfiles.Count > 0;

    public string StatusText
    {
        get => _statusText;
        set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    /// <summary>
    /// True while presets load or mods are applied.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isBusy, value);
            this.RaisePropertyChanged(nameof(CanSwitchGame));
        }
    }

    /// <summary>
    /// Game switches and update offers wait until no load or apply is running.
    /// </summary>
    public bool CanSwitchGame => !IsBusy;

    public bool IsExperimentalEnabled => _isExperimentalEnabled.Value;

    /// <summary>
    /// Picking another game asks App to switch; while busy the pick is undone.
    /// </summary>
    public GameDefinition SelectedGame
    {
        get => _selectedGame;
        set
        {
            if (value is null || value == _selectedGame)
                return;
            this.RaiseAndSetIfChanged(ref _selectedGame, value);
            if (value == _game)
                return;
            if (CanSwitchGame)
            {
                GameSwitchRequested?.Invoke(value);
            }
            else
            {
                StatusText = "Wait for the current task to finish before switching games.";
                RestoreSelectedGame();
            }
        }
    }

    /// <summary>
    /// Not set by anything in this build; the editor re-applies it to new presets when it is.
    /// </summary>
    public string? CurrentFolderVisibilitySet { get; private set; }

    public void ApplyFolderVisibilitySet(string folderVisibilitySet) =>
        CurrentFolderVisibilitySet = folderVisibilitySet;

    public void ReportGameSwitchFailure(GameDefinition game)
    {
        StatusText = $"{game.DisplayName} could not be opened. {_game.DisplayName} stays open.";
        RestoreSelectedGame();
    }

    /// <summary>
    /// Re-reads this game's profiles from FIFA Mod Manager.json and keeps the picked profile. A
    /// failed read leaves the list as it was.
    /// </summary>
    public async Task RefreshFmmProfilesAsync()
    {
        var result = await DiscoverFmmProfilesAsync();
        if (result.IsOk)
            ReplaceFmmProfiles(result.ProfileNames);
    }

    /// <summary>
    /// Handles the change-profile dialog's result: null is a cancel; a list of profile names
    /// becomes the saved active profiles, and the selected preset is processed again.
    /// </summary>
    public async Task ProcessProfileSelectionResultAsync(List<string>? selectedProfileNames)
    {
        if (selectedProfileNames is null)
        {
            StatusText = "Profile selection cancelled.";
            return;
        }

        _settingsService.Settings.SelectedProfileNames = selectedProfileNames;
        await _settingsService.SaveSettingsAsync();
        await ReloadProfilesAndModsAsync();
        StatusText = $"{ActiveProfiles.Count} active modder profile(s).";
    }

    /// <summary>
    /// After the settings dialog saved: the FMM path, the active profiles or the profiles
    /// themselves may have changed.
    /// </summary>
    public async Task ReloadAfterSettingsSavedAsync()
    {
        await ReloadProfilesAndModsAsync();
        StatusText = "Settings saved.";
    }

    /// <summary>
    /// Reloads the preset list and selects the entry equal (ordinal) to presetFileName, then
    /// loads it even when it was already selected. When no entry matches, a selection that is
    /// still listed stays and one that is gone is cleared, so callers can fall back.
    /// </summary>
    public async Task RefreshPresetListAndSelectAsync(string presetFileName)
    {
        await RefreshPresetListAsync();
        var match = PresetList.FirstOrDefault(name => string.Equals(name, presetFileName, StringComparison.Ordinal));
        if (match is null)
        {
            if (SelectedPreset is not null && !PresetList.Contains(SelectedPreset))
                SelectedPreset = null;
            return;
        }

        if (!string.Equals(SelectedPreset, match, StringComparison.Ordinal))
            SetSelectedPresetSilently(match);
        await LoadSelectedPresetAsync();
    }

    /// <summary>
    /// Shows a preset that the editor saved: the editor writes it under its name's safe file
    /// name, so that is the entry selected.
    /// </summary>
    public Task ApplyPresetAsync(string presetName) =>
        RefreshPresetListAndSelectAsync(presetName.ToSafeFileName());

    /// <summary>
    /// The next free "&lt;name&gt; (Vn)" for a preset about to be saved, by the rule the preset
    /// editor uses: see <see cref="NextVersionedPresetName"/>. A name is taken when its preset file
    /// exists.
    /// </summary>
    public string GetUniqueVersionedPresetName(string presetName) =>
        NextVersionedPresetName(presetName,
            name => File.Exists(PresetFilePath(name.ToSafeFileName())));

    /// <summary>
    /// A trailing " (Vn)" is stripped and counting starts at n+1, or at 1 when there is none;
    /// the first version whose name is not taken wins. Example: "Career (V2)" gives "Career (V3)"
    /// unless that is taken. Only a capital V with digits counts as a version.
    /// </summary>
    internal static string NextVersionedPresetName(string presetName, Func<string, bool> isTaken)
    {
        var match = Regex.Match(presetName, @"^(.*?)(?:\s*\(V(\d+)\))?$");
        var baseName = match.Groups[1].Value.Trim();
        var version = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) + 1 : 1;
        while (isTaken($"{baseName} (V{version})"))
            version++;
        return $"{baseName} (V{version})";
    }

    /// <summary>
    /// Before a new preset is saved: its target FMM profile must be one this game's FMM has. A
    /// listed name takes the list's spelling; an unknown or blank one becomes the picked profile.
    /// When FMM's profiles cannot be read, the preset keeps its target.
    /// </summary>
    public async Task PreparePresetTargetFmmProfileForSaveAsync(Preset preset)
    {
        await RefreshFmmProfilesAsync();
        if (AvailableFmmProfiles.Count == 0)
            return;
        var listed = AvailableFmmProfiles.FirstOrDefault(name =>
            string.Equals(name, preset.TargetFmmProfile, StringComparison.OrdinalIgnoreCase));
        preset.TargetFmmProfile = listed ?? SelectedFmmProfile ?? string.Empty;
    }

    /// <summary>
    /// Saves an imported preset as a new preset and selects it. A blank name becomes "Imported
    /// preset", and a name already listed gets a versioned name, so no preset is overwritten. With a generation, the import is
    /// dropped when the experimental gate changed since it was read.
    /// </summary>
    public async Task AcceptImportedPresetAsync(Preset preset, string source, long? experimentalGeneration = null)
    {
        if (experimentalGeneration is long generation &&
            (!_experimentalFeatureGate.IsEnabled || _experimentalFeatureGate.Generation != generation))
            return;

        var name = string.IsNullOrWhiteSpace(preset.Name) ? "Imported preset" : preset.Name.Trim();
        if (PresetList.Contains(name.ToSafeFileName(), StringComparer.OrdinalIgnoreCase))
            name = GetUniqueVersionedPresetName(name);
        preset.Name = name;

        await PreparePresetTargetFmmProfileForSaveAsync(preset);
        await _presetLibraryService.SavePresetAsync(preset, name.ToSafeFileName());
        await RefreshPresetListAndSelectAsync(name.ToSafeFileName());
        StatusText = $"Preset '{name}' imported from {source}.";
    }

    /// <summary>
    /// Fills the apply dialog from FMM's profiles, the active profiles' squad files and the
    /// settings. False, with the reason in StatusText, when FMM's profiles cannot be read.
    /// </summary>
    public async Task<bool> PrepareApplyModsDialogAsync(ApplyModsDialogViewModel dialog)
    {
        var discovery = await DiscoverFmmProfilesAsync();
        if (!discovery.IsOk)
        {
            StatusText = discovery.ErrorMessage;
            return false;
        }

        ReplaceFmmProfiles(discovery.ProfileNames);
        var settings = _settingsService.Settings;
        dialog.Initialize(
            discovery,
            ActiveProfiles.ToList(),
            string.IsNullOrEmpty(SelectedFmmProfile) ? discovery.LastUsedProfileName : SelectedFmmProfile,
            settings.ClearTargetFmmProfileBeforeApply,
            settings.AutoClearTempFiles,
            settings.FcTempFolderPath,
            settings.SquadFileLocationPath);
        return true;
    }

    /// <summary>
    /// Applies the mod list to the FMM profile chosen in the apply dialog: optionally empties that
    /// profile and the game's temp folder, copies the chosen squad file, then hands the found mods
    /// and the separators, in list order, to FMM. Mods that were not found are left out. Returns
    /// whether FMM took the mods; a null or unconfirmed result is a cancel.
    /// </summary>
    public async Task<bool> ApplyModsToFmmAsync(ApplyModsDialogResult? result)
    {
        if (result is null || !result.Confirmed)
        {
            StatusText = "Apply cancelled.";
            return false;
        }

        var settings = _settingsService.Settings;
        var fmmPath = settings.FifaModManagerExecutablePath;
        var progress = new StatusProgress(this);
        IsBusy = true;
        try
        {
            if (result.ClearTargetFmmProfileBeforeApply &&
                !await _fmmService.ClearAppliedModsForProfileAsync(
                    fmmPath, result.SelectedFmmProfileName, result.GameKey, progress, CancellationToken.None))
                return false;

            if (result.ClearTempFiles && Directory.Exists(settings.FcTempFolderPath))
                await _fileSystemService.DeleteDirectoryRecursiveAsync(settings.FcTempFolderPath);

            if (!string.IsNullOrEmpty(result.SquadFileSourcePath) && !string.IsNullOrEmpty(result.SquadFileName))
            {
                Directory.CreateDirectory(settings.SquadFileLocationPath);
                File.Copy(result.SquadFileSourcePath,
                    Path.Combine(settings.SquadFileLocationPath, result.SquadFileName), overwrite: true);
            }

            var mods = ModList
                .Where(row => row.IsSeparator ||
                    (row.Mod.Status == ModStatus.Copied && !string.IsNullOrEmpty(row.Mod.SourcePath)))
                .Select(row => row.IsSeparator
                    ? new ModToApplyInfo { IsSeparator = true, SeparatorLabel = row.Tag }
                    : new ModToApplyInfo { SourcePath = row.Mod.SourcePath!, FileNameInFmm = Path.GetFileName(row.Mod.SourcePath!) })
                .ToList();
            var applied = await _fmmService.ApplyModsAsync(
                fmmPath, mods, result.SelectedFmmProfileName, result.GameKey, progress, CancellationToken.None);
            if (applied)
            {
                // The profile chosen in the dialog becomes the preset's target, saved before the
                // final status so that status is the one left showing.
                if (!string.IsNullOrEmpty(SelectedPreset) &&
                    !string.Equals(SelectedFmmProfile, result.SelectedFmmProfileName, StringComparison.Ordinal))
                {
                    SetSelectedFmmProfileSilently(result.SelectedFmmProfileName);
                    await SaveTargetFmmProfileAsync(SelectedPreset, result.SelectedFmmProfileName);
                }
                StatusText = $"Preset '{SelectedPreset}' applied to FMM profile '{result.SelectedFmmProfileName}'.";
            }
            return applied;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Applying preset {PresetName} to FMM failed", SelectedPreset);
            StatusText = $"Applying to FMM failed: {ex.Message}";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void Dispose()
    {
        _disposables.Dispose();
    }

    private async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            await _settingsService.LoadSettingsAsync();
            await _profileService.LoadAvailableProfilesAsync();
            ReplaceActiveProfiles();
            await RefreshFmmProfilesAsync();
            await RefreshPresetListAsync();
            StatusText = PresetList.Count == 0
                ? "No presets yet. Create or import one."
                : $"{PresetList.Count} preset(s) found.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading the main window failed");
            StatusText = $"Loading failed: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshPresetListAsync()
    {
        var names = await _presetLibraryService.GetAvailablePresetsAsync();
        _replacingPresetList = true;
        try
        {
            PresetList.Clear();
            foreach (var name in names)
                PresetList.Add(name);
        }
        finally
        {
            _replacingPresetList = false;
        }
        this.RaisePropertyChanged(nameof(SelectedPreset));
    }

    private async Task ReloadProfilesAndModsAsync()
    {
        await _profileService.LoadAvailableProfilesAsync();
        ReplaceActiveProfiles();
        await RefreshFmmProfilesAsync();
        await LoadSelectedPresetAsync();
    }

    private void ReplaceActiveProfiles()
    {
        ActiveProfiles.Clear();
        foreach (var profile in _profileService.GetActiveProfiles())
            ActiveProfiles.Add(profile);
    }

    /// <summary>
    /// Loads the selected preset from PresetsDir/&lt;name&gt;.json, picks its target FMM profile
    /// and fills ModList with its options processed against the active profiles.
    /// </summary>
    private async Task LoadSelectedPresetAsync()
    {
        var version = ++_presetLoadVersion;
        var presetName = SelectedPreset;
        SelectedMod = null;
        ModList.Clear();
        if (string.IsNullOrEmpty(presetName))
            return;

        IsBusy = true;
        try
        {
            var preset = await _presetLibraryService.LoadPresetAsync(PresetFilePath(presetName));
            if (version != _presetLoadVersion)
                return;
            if (preset is null)
            {
                StatusText = $"Preset '{presetName}' was not found.";
                return;
            }

            await RefreshFmmProfilesAsync();
            SetSelectedFmmProfileSilently(AvailableFmmProfiles.FirstOrDefault(name =>
                string.Equals(name, preset.TargetFmmProfile, StringComparison.OrdinalIgnoreCase))
                ?? NullIfEmpty(preset.TargetFmmProfile));

            // Profiles with blank names are skipped, and the first of a repeated name is kept, as
            // the window does for the gameplay builder.
            var activeProfiles = ActiveProfiles
                .Where(profile => !string.IsNullOrWhiteSpace(profile.Name))
                .GroupBy(profile => profile.Name, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            var options = await _presetLibraryService.ProcessPresetAsync(
                preset, activeProfiles, new StatusProgress(this));
            if (version != _presetLoadVersion)
                return;

            foreach (var option in options)
                ModList.Add(new ModOptionViewModel(option));
            ModOptionViewModel.UpdateFmmPriorityNumbers(ModList);
            var mods = options.Where(option => !option.Separator).ToList();
            StatusText = $"Preset '{presetName}': {mods.Count(option => option.Status == ModStatus.Copied)} of {mods.Count} mod(s) found.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading preset {PresetName} failed", presetName);
            if (version == _presetLoadVersion)
                StatusText = $"Preset '{presetName}' could not be loaded: {ex.Message}";
        }
        finally
        {
            if (version == _presetLoadVersion)
                IsBusy = false;
        }
    }

    /// <summary>
    /// The file of a preset list entry: PresetsDir/&lt;entry&gt;.json.
    /// </summary>
    private string PresetFilePath(string presetFileName) =>
        Path.Combine(_pathService.PresetsDir, presetFileName + ".json");

    private Task<FmmProfileDiscoveryResult> DiscoverFmmProfilesAsync() =>
        _fmmProfileDiscoveryService.DiscoverProfilesAsync(_settingsService.Settings.FifaModManagerExecutablePath);

    /// <summary>
    /// Rebuilds the list only when the names changed, then re-announces the selection so the
    /// picker shows it again.
    /// </summary>
    private void ReplaceFmmProfiles(IReadOnlyList<string> profileNames)
    {
        if (AvailableFmmProfiles.SequenceEqual(profileNames, StringComparer.Ordinal))
            return;
        _replacingFmmProfiles = true;
        try
        {
            AvailableFmmProfiles.Clear();
            foreach (var name in profileNames)
                AvailableFmmProfiles.Add(name);
        }
        finally
        {
            _replacingFmmProfiles = false;
        }
        this.RaisePropertyChanged(nameof(SelectedFmmProfile));
    }

    private void SetSelectedFmmProfileSilently(string? profileName)
    {
        _selectedFmmProfile = profileName;
        this.RaisePropertyChanged(nameof(SelectedFmmProfile));
    }

    private void SetSelectedPresetSilently(string presetName)
    {
        _selectedPreset = presetName;
        this.RaisePropertyChanged(nameof(SelectedPreset));
        this.RaisePropertyChanged(nameof(ActiveFileName));
        this.RaisePropertyChanged(nameof(CanSelectFmmProfile));
    }

    private async Task SaveTargetFmmProfileAsync(string presetName, string fmmProfile)
    {
        try
        {
            var preset = await _presetLibraryService.LoadPresetAsync(PresetFilePath(presetName));
            if (preset is null || string.Equals(preset.TargetFmmProfile, fmmProfile, StringComparison.Ordinal))
                return;
            preset.TargetFmmProfile = fmmProfile;
            await _presetLibraryService.SavePresetAsync(preset, presetName);
            StatusText = $"Preset '{presetName}' now targets FMM profile '{fmmProfile}'.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving the target FMM profile of {PresetName} failed", presetName);
            StatusText = $"The target FMM profile could not be saved: {ex.Message}";
        }
    }

    private void UpdateSelectedModDetails(ModOptionViewModel? row)
    {
        var sourcePath = row?.Mod.Status == ModStatus.Copied ? row.Mod.SourcePath : null;
        if (string.IsNullOrEmpty(sourcePath))
        {
            SelectedModProject = null;
            SelectedModFile = null;
            return;
        }

        foreach (var profile in ActiveProfiles)
        {
            var root = _modStorageService.ResolveContentRoot(profile)?.Path;
            if (string.IsNullOrEmpty(root))
                continue;
            var relative = Path.GetRelativePath(root, sourcePath);
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
                continue;

            SelectedModProject = new ModProjectViewModel(
                string.IsNullOrWhiteSpace(profile.DisplayName) ? profile.Name : profile.DisplayName,
                profile.LogoPath);
            SelectedModFile = new ModFileViewModel(Path.GetFileName(sourcePath), Path.GetDirectoryName(relative) ?? string.Empty);
            return;
        }

        SelectedModProject = null;
        SelectedModFile = new ModFileViewModel(Path.GetFileName(sourcePath), string.Empty);
    }

    /// <summary>
    /// Opens the folder that holds the selected mod's file in the system's file manager.
    /// </summary>
    private void OpenSelectedMod()
    {
        var mod = SelectedMod;
        var folder = Path.GetDirectoryName(mod?.Mod.SourcePath);
        if (mod is null || string.IsNullOrEmpty(folder))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            StatusText = $"Opened the folder of '{mod.Name}'.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Opening the folder of {ModName} failed", mod.Name);
            StatusText = $"Cannot open '{mod.Name}': {ex.Message}";
        }
    }

    /// <summary>
    /// After a confirmation, empties the applied mods of FMM's last used profile of this game and,
    /// when DeleteModsOnFmmClear is set, deletes the .fifamod files from FMM's mod library.
    /// </summary>
    private async Task ClearFmmModsAsync()
    {
        var settings = _settingsService.Settings;
        if (!await _dialogService.ShowConfirmationDialogAsync("Clear FMM mods",
                settings.DeleteModsOnFmmClear
                    ? "Remove the applied mods from FMM's last used profile and delete the mod files from FMM's library?"
                    : "Remove the applied mods from FMM's last used profile?",
                "Clear", "Cancel"))
        {
            StatusText = "Clear cancelled.";
            return;
        }

        IsBusy = true;
        try
        {
            await _fmmService.ClearModsAsync(settings.FifaModManagerExecutablePath, settings.DeleteModsOnFmmClear,
                new StatusProgress(this), CancellationToken.None);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// After a confirmation, deletes the selected preset's file and its recipe bindings, then
    /// reloads the list, which clears the selection.
    /// </summary>
    private async Task DeletePresetAsync()
    {
        var presetName = SelectedPreset;
        if (string.IsNullOrEmpty(presetName))
            return;
        if (!await _dialogService.ShowConfirmationDialogAsync("Delete preset",
                $"Delete the preset '{presetName}'? This cannot be undone.", "Delete", "Cancel"))
        {
            StatusText = "Delete cancelled.";
            return;
        }

        try
        {
            await _fileSystemService.DeleteFileAsync(PresetFilePath(presetName));
            await _presetLibraryService.DeleteRecipeBindingsAsync(presetName);
            await RefreshPresetListAndSelectAsync(presetName);
            StatusText = $"Preset '{presetName}' deleted.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deleting preset {PresetName} failed", presetName);
            StatusText = $"Delete failed: {ex.Message}";
        }
    }

    private async Task ImportPresetFromFileAsync()
    {
        var file = await ShowOpenFileDialogInteraction.Handle(new FilePickerOpenOptions
        {
            Title = "Import preset",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Preset files") { Patterns = ["*.json", "*.yaml", "*.yml"] }]
        });
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
        {
            StatusText = "Import cancelled.";
            return;
        }

        await ImportAsync(() => _presetImportExportService.ImportPresetFromFileAsync(path), Path.GetFileName(path));
    }

    private Task ImportPresetFromClipboardAsync() =>
        ImportAsync(_presetImportExportService.ImportPresetFromClipboardAsync, "the clipboard");

    private async Task ImportAsync(Func<Task<Preset?>> import, string source)
    {
        try
        {
            var preset = await import();
            if (preset is null)
            {
                StatusText = $"No preset found in {source}.";
                return;
            }
            await AcceptImportedPresetAsync(preset, source);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Importing a preset from {Source} failed", source);
            StatusText = $"Import failed: {ex.Message}";
        }
    }

    private async Task ExportPresetToFileAsync()
    {
        var presetName = SelectedPreset;
        if (string.IsNullOrEmpty(presetName))
            return;

        var format = _settingsService.Settings.PresetExportFormat;
        var extension = format == PresetExportFormat.Yaml ? "yaml" : "json";
        var file = await ShowSaveFileDialogInteraction.Handle(new FilePickerSaveOptions
        {
            Title = "Export preset",
            SuggestedFileName = $"{presetName}.{extension}",
            DefaultExtension = extension,
            FileTypeChoices = [new FilePickerFileType($"{format} preset") { Patterns = [$"*.{extension}"] }]
        });
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
        {
            StatusText = "Export cancelled.";
            return;
        }

        await ExportAsync(presetName, preset => _presetImportExportService.ExportPresetToFileAsync(preset, path, format),
            Path.GetFileName(path));
    }

    private Task ExportPresetToClipboardAsync()
    {
        var presetName = SelectedPreset;
        if (string.IsNullOrEmpty(presetName))
            return Task.CompletedTask;
        return ExportAsync(presetName,
            preset => _presetImportExportService.ExportPresetToClipboardAsync(preset, _settingsService.Settings.PresetExportFormat),
            "the clipboard");
    }

    private async Task ExportAsync(string presetName, Func<Preset, Task> export, string destination)
    {
        try
        {
            var preset = await _presetLibraryService.LoadPresetAsync(PresetFilePath(presetName));
            if (preset is null)
            {
                StatusText = $"Preset '{presetName}' was not found.";
                return;
            }
            await export(preset);
            StatusText = $"Preset '{presetName}' exported to {destination}.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exporting preset {PresetName} failed", presetName);
            StatusText = $"Export failed: {ex.Message}";
        }
    }

    private void RestoreSelectedGame() =>
        // Deferred, so a picker that is still writing its selection sees the reset afterwards.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            _selectedGame = _game;
            this.RaisePropertyChanged(nameof(SelectedGame));
        });

    /// <summary>
    /// Shows progress messages in StatusText as they are reported. Unlike Progress&lt;T&gt;, which
    /// queues them, none can arrive after the final status is set. The services report from the
    /// caller's context, which here is the UI thread.
    /// </summary>
    private sealed class StatusProgress(MainWindowViewModel owner) : IProgress<string>
    {
        public void Report(string value) => owner.StatusText = value;
    }

    private static string? NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;

    private static IObservable<bool> GateEnabled(
        Func<bool> isEnabled, Action<EventHandler> addHandler, Action<EventHandler> removeHandler) =>
        Observable.FromEventPattern(addHandler, removeHandler)
            .Select(_ => isEnabled())
            .StartWith(isEnabled())
            .Select(enabled => ReleasePolicy.ExperimentalFeaturesAvailable && enabled)
            .ObserveOn(RxApp.MainThreadScheduler);
}
