/*
 * Backs the settings dialog: it copies the shared settings object and the feature-gate state into
 * bindable properties, lets the user change them through pickers, detection and reset commands,
 * and writes them back on save. LoadCurrentSettings fills the properties at construction and again
 * on Cancel. SaveSettingsAsync copies them into _settingsService.Settings, persists them, and
 * rolls the in-memory settings back to a snapshot if persisting fails. File and folder pickers,
 * and closing the dialog, go through ReactiveUI Interactions that the view answers; the bool
 * passed to CloseDialogInteraction tells whether the save succeeded. The two reset commands clear
 * the stored state and staged folders of active profiles through ResetProfileAsync, then remove
 * those profiles from the persisted selection and rebuild ProfileDisplayItems.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using FCModHub.Models;
using FCModHub.Services;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Unit = System.Reactive.Unit;

namespace FCModHub.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    private readonly ILogger<SettingsViewModel> _logger;
    private readonly ISettingsService _settingsService;
    private readonly IProfileService _profileService;
    private readonly IPathService _pathService;
    private readonly IFileSystemService _fileSystemService;
    private readonly IGamePathDiscoveryService _gamePathDiscoveryService;
    /// <summary>
    /// Holds the runtime on/off state of the experimental features: IsAvailable decides whether a
    /// request to turn them on is honoured at all, and IsEnabled seeds the ExperimentalEnabled
    /// toggle on load.
    /// </summary>
    private readonly IExperimentalFeatureGate _experimentalFeatureGate;
    /// <summary>
    /// Same role for the gameplay builder; the constructor parameter is optional.
    /// </summary>
    private readonly IGameplayBuilderFeatureGate _gameplayBuilderFeatureGate;

    /// <summary>
    /// Choices offered for PresetExportFormat; the chosen value is copied into AppSettings on save.
    /// </summary>
    public List<PresetExportFormat> AvailableExportFormats { get; } = new()
    {
        PresetExportFormat.Json,
        PresetExportFormat.Yaml
    };

    /// <summary>
    /// LoadCurrentSettings overwrites these backing fields during construction, so the real
    /// starting values of DetectNewerSourceVersions, AutoResolveRenamedSourceFolders and
    /// LinkModsIntoFmm come from the loaded AppSettings, not from these initializers.
    /// </summary>
    private string _fifaModManagerPath = string.Empty;
    private bool _closeAppAfterFmmApply;
    private bool _deleteModsOnFmmClear;
    private bool _useDefaultFmmProfile;
    private bool _clearTargetFmmProfileBeforeApply;
    private bool _autoClearTempFiles;
    private bool _detectNewerSourceVersions = true;
    private bool _autoResolveRenamedSourceFolders = true;
    private string _fcTempFolderPath = string.Empty;
    private string _fcGameFolderPath = string.Empty;
    private string _liveEditorPath = string.Empty;
    private string _squadFileLocationPath = string.Empty;
    private PresetExportFormat _presetExportFormat = PresetExportFormat.Json;
    private bool _linkModsIntoFmm = true;
    private bool _experimentalEnabled;
    private bool _gameplayBuilderEnabled;
    /// <summary>
    /// Stops SaveSettingsAsync from running a second time while one save is in progress, and
    /// disables CancelCommand during a save.
    /// </summary>
    private bool _isSavingSettings;
    private string _settingsErrorMessage = string.Empty;
    /// <summary>
    /// A copy of the persisted profile selection, refreshed after each reset; ProfileDisplayItems
    /// is built from it.
    /// </summary>
    private List<string> _selectedProfileNames = new();
    private List<ProfileDisplayItem> _profileDisplayItems = new();
    /// <summary>
    /// Items the user marked in the dialog for ResetSelectedActiveProfilesCommand; a selective
    /// reset replaces it with an empty collection when it finishes.
    /// </summary>
    private ObservableCollection<ProfileDisplayItem> _selectedProfileItemsForReset = new();
    private string _profileResetStatusMessage = string.Empty;

    /// <summary>
    /// The view answers CloseDialogInteraction with the dialog result: true after a successful
    /// save, false on cancel. For the picker interactions, a null answer is treated as a cancelled
    /// pick.
    /// </summary>
    public Interaction<bool, Unit> CloseDialogInteraction { get; }
    public Interaction<FilePickerOpenOptions, IStorageFile?> ShowOpenFileDialogInteraction { get; }
    public Interaction<FolderPickerOpenOptions, IStorageFolder?> ShowOpenFolderDialogInteraction { get; }

    public string FifaModManagerPath
    {
        get => _fifaModManagerPath;
        set => this.RaiseAndSetIfChanged(ref _fifaModManagerPath, value);
    }

    public bool CloseAppAfterFmmApply
    {
        get => _closeAppAfterFmmApply;
        set => this.RaiseAndSetIfChanged(ref _closeAppAfterFmmApply, value);
    }

    public bool DeleteModsOnFmmClear
    {
        get => _deleteModsOnFmmClear;
        set => this.RaiseAndSetIfChanged(ref _deleteModsOnFmmClear, value);
    }

    public bool UseDefaultFmmProfile
    {
        get => _useDefaultFmmProfile;
        set => this.RaiseAndSetIfChanged(ref _useDefaultFmmProfile, value);
    }

    public bool ClearTargetFmmProfileBeforeApply
    {
        get => _clearTargetFmmProfileBeforeApply;
        set => this.RaiseAndSetIfChanged(ref _clearTargetFmmProfileBeforeApply, value);
    }

    public bool AutoClearTempFiles
    {
        get => _autoClearTempFiles;
        set => this.RaiseAndSetIfChanged(ref _autoClearTempFiles, value);
    }

    public bool DetectNewerSourceVersions
    {
        get => _detectNewerSourceVersions;
        set => this.RaiseAndSetIfChanged(ref _detectNewerSourceVersions, value);
    }

    public bool AutoResolveRenamedSourceFolders
    {
        get => _autoResolveRenamedSourceFolders;
        set => this.RaiseAndSetIfChanged(ref _autoResolveRenamedSourceFolders, value);
    }

    public string FcTempFolderPath
    {
        get => _fcTempFolderPath;
        set => this.RaiseAndSetIfChanged(ref _fcTempFolderPath, value);
    }

    public string FcGameFolderPath
    {
        get => _fcGameFolderPath;
        set => this.RaiseAndSetIfChanged(ref _fcGameFolderPath, value);
    }

    public string LiveEditorPath
    {
        get => _liveEditorPath;
        set => this.RaiseAndSetIfChanged(ref _liveEditorPath, value);
    }

    public string SquadFileLocationPath
    {
        get => _squadFileLocationPath;
        set => this.RaiseAndSetIfChanged(ref _squadFileLocationPath, value);
    }

    public PresetExportFormat PresetExportFormat
    {
        get => _presetExportFormat;
        set => this.RaiseAndSetIfChanged(ref _presetExportFormat, value);
    }

    public bool LinkModsIntoFmm
    {
        get => _linkModsIntoFmm;
        set => this.RaiseAndSetIfChanged(ref _linkModsIntoFmm, value);
    }

    public bool ExperimentalEnabled
    {
        get => _experimentalEnabled;
        set => this.RaiseAndSetIfChanged(ref _experimentalEnabled, value);
    }

    public bool GameplayBuilderEnabled
    {
        get => _gameplayBuilderEnabled;
        set => this.RaiseAndSetIfChanged(ref _gameplayBuilderEnabled, value);
    }

    /// <summary>
    /// Falls back to a fixed default address when the configured base URL is null, empty or
    /// whitespace; the value is recomputed from the live settings on every read.
    /// </summary>
    public string ExperimentalServiceUrl =>
        string.IsNullOrWhiteSpace(_settingsService.Settings.Experimental.ServiceBaseUrl)
            ? "https://preset-api-staging.example/"
            : _settingsService.Settings.Experimental.ServiceBaseUrl;

    /// <summary>
    /// Set only by SaveSettingsAsync: cleared when a save starts and filled with one of three
    /// messages when persisting fails.
    /// </summary>
    public string SettingsErrorMessage
    {
        get => _settingsErrorMessage;
        private set => this.RaiseAndSetIfChanged(ref _settingsErrorMessage, value);
    }

    public bool IsSavingSettings
    {
        get => _isSavingSettings;
        private set => this.RaiseAndSetIfChanged(ref _isSavingSettings, value);
    }

    /// <summary>
    /// Each refresh assigns a new List, so RaiseAndSetIfChanged sees a different reference and
    /// notifies; changing the existing list in place would not notify the view.
    /// </summary>
    public List<string> SelectedProfileNames
    {
        get => _selectedProfileNames;
        private set => this.RaiseAndSetIfChanged(ref _selectedProfileNames, value);
    }

    public List<ProfileDisplayItem> ProfileDisplayItems
    {
        get => _profileDisplayItems;
        private set => this.RaiseAndSetIfChanged(ref _profileDisplayItems, value);
    }

    public ObservableCollection<ProfileDisplayItem> SelectedProfileItemsForReset
    {
        get => _selectedProfileItemsForReset;
        set => this.RaiseAndSetIfChanged(ref _selectedProfileItemsForReset, value);
    }

    public string ProfileResetStatusMessage
    {
        get => _profileResetStatusMessage;
        set => this.RaiseAndSetIfChanged(ref _profileResetStatusMessage, value);
    }

    public ReactiveCommand<Unit, Unit> SaveSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> BrowseFifaModManagerPathCommand { get; }
    public ReactiveCommand<Unit, Unit> ResetFmmPathCommand { get; }
    public ReactiveCommand<Unit, Unit> BrowseFcGameFolderCommand { get; }
    /// <summary>
    /// Only a signal: the dialog answers it with its own folder picker that opens at the current
    /// game folder and writes the choice to FcGameFolderPath.
    /// </summary>
    public ReactiveCommand<Unit, Unit> BrowseInstallPathCommand { get; }
    public ReactiveCommand<Unit, Unit> DetectFcGameFolderCommand { get; }
    public ReactiveCommand<Unit, Unit> BrowseLiveEditorPathCommand { get; }
    public ReactiveCommand<Unit, Unit> DetectLiveEditorPathCommand { get; }
    public ReactiveCommand<Unit, Unit> BrowseFcTempFolderCommand { get; }
    public ReactiveCommand<Unit, Unit> ResetFcTempFolderCommand { get; }
    public ReactiveCommand<Unit, Unit> BrowseSquadFileLocationCommand { get; }
    public ReactiveCommand<Unit, Unit> ResetSquadFileLocationCommand { get; }
    /// <summary>
    /// Exposed as ICommand, so the view can bind to and run these commands but cannot observe their
    /// results or execution state through this type.
    /// </summary>
    public System.Windows.Input.ICommand ResetAllActiveProfilesCommand { get; }
    public System.Windows.Input.ICommand ResetSelectedActiveProfilesCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenDiscordCommand { get; }
    /// <summary>
    /// Takes the URL as its command parameter.
    /// </summary>
    public ReactiveCommand<string, Unit> OpenUrlCommand { get; }

    public SettingsViewModel(
        ILogger<SettingsViewModel> logger,
        ISettingsService settingsService,
        IProfileService profileService,
        IPathService pathService,
        IFileSystemService fileSystemService,
        IGamePathDiscoveryService gamePathDiscoveryService,
        IExperimentalFeatureGate experimentalFeatureGate,
        IGameplayBuilderFeatureGate? gameplayBuilderFeatureGate = null)
    {
        _logger = logger;
        _settingsService = settingsService;
        _profileService = profileService;
        _pathService = pathService;
        _fileSystemService = fileSystemService;
        _gamePathDiscoveryService = gamePathDiscoveryService;
        _experimentalFeatureGate = experimentalFeatureGate;
        // When no gameplay-builder gate is injected, a new GameplayBuilderFeatureGate is used, so
        // saving and loading never work with a null gate.
        _gameplayBuilderFeatureGate = gameplayBuilderFeatureGate ?? new GameplayBuilderFeatureGate();

        // The interactions are created before the commands that call Handle on them.
        CloseDialogInteraction = new Interaction<bool, Unit>();
        ShowOpenFileDialogInteraction = new Interaction<FilePickerOpenOptions, IStorageFile?>();
        ShowOpenFolderDialogInteraction = new Interaction<FolderPickerOpenOptions, IStorageFolder?>();

        // Runs before any command is created and needs every service field assigned above: it
        // reads the settings, both gates, the path-service defaults and the active profiles.
        LoadCurrentSettings();

        // ReactiveCommand blocks overlapping runs of this command by itself. SaveSettingsAsync is
        // internal and can also be called directly, so its own IsSavingSettings check covers calls
        // that bypass the command.
        SaveSettingsCommand = ReactiveCommand.CreateFromTask(SaveSettingsAsync);

        CancelCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Reloading throws away unsaved edits, so the properties match the stored settings
            // again before the dialog closes with false.
            LoadCurrentSettings();
            await CloseDialogInteraction.Handle(false);
        }, this.WhenAnyValue(x => x.IsSavingSettings).Select(saving => !saving));

        BrowseFifaModManagerPathCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                // Two filters, executables first and then everything, so files with any extension
                // can still be picked.
                var filePickerOpenOptions = new FilePickerOpenOptions
                {
                    Title = "Select FIFA Mod Manager Executable",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Executable")
                        {
                            Patterns = new[] { "*.exe" }
                        },
                        new FilePickerFileType("All files")
                        {
                            Patterns = new[] { "*.*" }
                        }
                    }
                };

                var file = await ShowOpenFileDialogInteraction.Handle(filePickerOpenOptions);
                if (file != null)
                {
                    // TryGetLocalPath returns null for storage items that have no local
                    // file-system path; the URI string is stored instead.
                    FifaModManagerPath = file.TryGetLocalPath() ?? file.Path.ToString();
                    _logger.LogInformation("Selected FIFA Mod Manager path: {Path}", FifaModManagerPath);
                }
                else
                {
                    _logger.LogInformation("File selection cancelled.");
                }
            }
            catch (Exception)
            {
                // Any failure while showing the picker is logged, and FifaModManagerPath keeps its
                // previous value.
                _logger.LogError("Failed to open file selection dialog. See logs for details.");
            }
        });

        ResetFmmPathCommand = ReactiveCommand.Create(() =>
        {
            // A null or blank detection result keeps the current path, so this reset never wipes a
            // value the user already entered.
            var detectedPath = _gamePathDiscoveryService.TryGetFmmExecutablePath();
            if (string.IsNullOrWhiteSpace(detectedPath))
            {
                _logger.LogWarning("FIFA Mod Manager executable could not be detected from registry.");
                return;
            }

            FifaModManagerPath = detectedPath;
        });

        BrowseFcGameFolderCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                var options = new FolderPickerOpenOptions
                {
                    Title = "Select Game Folder",
                    AllowMultiple = false
                };

                // Follows the same rules as the file pickers: null means the pick was cancelled, a
                // folder with no local path falls back to its URI string, and failures are only
                // logged.
                var folder = await ShowOpenFolderDialogInteraction.Handle(options);
                if (folder != null)
                {
                    FcGameFolderPath = folder.TryGetLocalPath() ?? folder.Path.ToString();
                    _logger.LogInformation("Selected Game Folder path: {Path}", FcGameFolderPath);
                }
                else
                {
                    _logger.LogInformation("Folder selection cancelled.");
                }
            }
            catch (Exception)
            {
                _logger.LogError("Failed to open folder selection dialog. See logs for details.");
            }
        });

        BrowseInstallPathCommand = ReactiveCommand.Create(() => { });

        DetectFcGameFolderCommand = ReactiveCommand.Create(() =>
        {
            // Same rule as ResetFmmPathCommand: an empty detection result leaves FcGameFolderPath
            // unchanged.
            var detectedPath = _gamePathDiscoveryService.TryGetGameFolderPath();
            if (string.IsNullOrWhiteSpace(detectedPath))
            {
                _logger.LogWarning("Game folder could not be detected from registry.");
                return;
            }

            FcGameFolderPath = detectedPath;
        });

        // Same flow as BrowseFifaModManagerPathCommand, but the result goes to LiveEditorPath.
        BrowseLiveEditorPathCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                var filePickerOpenOptions = new FilePickerOpenOptions
                {
                    Title = "Select Live Editor Executable",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Executable")
                        {
                            Patterns = new[] { "*.exe" }
                        },
                        new FilePickerFileType("All files")
                        {
                            Patterns = new[] { "*.*" }
                        }
                    }
                };

                var file = await ShowOpenFileDialogInteraction.Handle(filePickerOpenOptions);
                if (file != null)
                {
                    LiveEditorPath = file.TryGetLocalPath() ?? file.Path.ToString();
                    _logger.LogInformation("Selected Live Editor path: {Path}", LiveEditorPath);
                }
                else
                {
                    _logger.LogInformation("File selection cancelled.");
                }
            }
            catch (Exception)
            {
                _logger.LogError("Failed to open file selection dialog. See logs for details.");
            }
        });

        DetectLiveEditorPathCommand = ReactiveCommand.Create(() =>
        {
            // An empty result leaves LiveEditorPath unchanged and only logs a warning.
            var detectedPath = _gamePathDiscoveryService.TryGetLiveEditorExecutablePath();
            if (string.IsNullOrWhiteSpace(detectedPath))
            {
                _logger.LogWarning("Live Editor executable could not be detected from registry.");
                return;
            }

            LiveEditorPath = detectedPath;
        });

        // Same folder-picker flow, writing FcTempFolderPath.
        BrowseFcTempFolderCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                var options = new FolderPickerOpenOptions
                {
                    Title = "Select Game Temp Folder",
                    AllowMultiple = false
                };

                var folder = await ShowOpenFolderDialogInteraction.Handle(options);
                if (folder != null)
                {
                    FcTempFolderPath = folder.TryGetLocalPath() ?? folder.Path.ToString();
                    _logger.LogInformation("Selected FC Temp Folder path: {Path}", FcTempFolderPath);
                }
                else
                {
                    _logger.LogInformation("Folder selection cancelled.");
                }
            }
            catch (Exception)
            {
                _logger.LogError("Failed to open folder selection dialog. See logs for details.");
            }
        });

        ResetFcTempFolderCommand = ReactiveCommand.Create(() =>
        {
            // Takes the default from _pathService.Game; like every property edit here, it reaches
            // AppSettings only when SaveSettingsAsync runs.
            FcTempFolderPath = GetDefaultFcTempFolderPath();
        });

        // Same folder-picker flow, writing SquadFileLocationPath.
        BrowseSquadFileLocationCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                var options = new FolderPickerOpenOptions
                {
                    Title = "Select Squad File Location",
                    AllowMultiple = false
                };

                var folder = await ShowOpenFolderDialogInteraction.Handle(options);
                if (folder != null)
                {
                    SquadFileLocationPath = folder.TryGetLocalPath() ?? folder.Path.ToString();
                    _logger.LogInformation("Selected Squad File Location path: {Path}", SquadFileLocationPath);
                }
                else
                {
                    _logger.LogInformation("Folder selection cancelled.");
                }
            }
            catch (Exception)
            {
                _logger.LogError("Failed to open folder selection dialog. See logs for details.");
            }
        });

        ResetSquadFileLocationCommand = ReactiveCommand.Create(() =>
        {
            // Same as the temp-folder reset, using the default squad path.
            SquadFileLocationPath = GetDefaultSquadFileLocationPath();
        });

        ResetAllActiveProfilesCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // Cleared first so a message from an earlier reset does not stay visible while this
            // one runs.
            ProfileResetStatusMessage = string.Empty;
            try
            {
                var activeProfiles = _profileService.GetActiveProfiles();
                var optionsFolderPath = _pathService.OptionsDir;

                // Checked before any profile is touched, so a missing options folder aborts
                // without clearing any profile state or the selection.
                if (string.IsNullOrEmpty(optionsFolderPath))
                {
                    _logger.LogError("Options folder path is not configured. Cannot reset profiles.");
                    ProfileResetStatusMessage = "Error: Options folder path not configured. Modder profile reset aborted.";
                    return;
                }

                // A null or empty result ends the command with a message and leaves the settings
                // unchanged.
                if (activeProfiles == null || !activeProfiles.Any())
                {
                    ProfileResetStatusMessage = "No active modder profiles to reset.";
                    return;
                }

                var anyDeletionFailed = false;
                // Profiles are reset one at a time. A failure in one only sets anyDeletionFailed,
                // and the loop continues. Example: with three active profiles where deleting the
                // second one's catalogue throws, all three are processed and the "with some
                // errors" message is shown.
                foreach (var profile in activeProfiles)
                {
                    var succeeded = await ResetProfileAsync(profile, optionsFolderPath);
                    if (!succeeded) anyDeletionFailed = true;
                }

                // The whole persisted selection is cleared even if some resets failed, including
                // names that match no active profile. If SaveSettingsAsync throws, control goes to
                // the catch below.
                _settingsService.Settings.SelectedProfileNames.Clear();
                await _settingsService.SaveSettingsAsync();

                // Copies the persisted list back into the view model and rebuilds the display
                // items from it; after Clear, both are empty.
                SelectedProfileNames = new List<string>(_settingsService.Settings.SelectedProfileNames);
                UpdateProfileDisplayItems();

                if (anyDeletionFailed)
                {
                    ProfileResetStatusMessage = "Active modder profiles reset with some errors.\nSelected modder profiles have been cleared. See logs for details.";
                    _logger.LogWarning("ResetAllActiveProfilesCommand completed with errors. Selected profiles cleared.");
                }
                else
                {
                    ProfileResetStatusMessage = "Active modder profiles reset successfully.\nAll modder profiles have been cleared.";
                }
            }
            catch (Exception ex)
            {
                // Any exception ends here, including one from SaveSettingsAsync after some
                // profiles were already reset; those profiles stay reset.
                _logger.LogError(ex, "An unexpected error occurred during ResetAllActiveProfilesCommand execution.");
                ProfileResetStatusMessage = "Modder profile reset failed due to an unexpected error.\nSelected modder profiles may not have been cleared. See logs for details.";
            }
        });

        ResetSelectedActiveProfilesCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            ProfileResetStatusMessage = string.Empty;
            try
            {
                _logger.LogInformation("ResetSelectedActiveProfilesCommand - SelectedProfileItemsForReset count: {Count}", SelectedProfileItemsForReset.Count);
                
                // Names come from the items the user marked in the dialog, not from
                // SelectedProfileNames.
                var selectedProfileNames = SelectedProfileItemsForReset.Select(item => item.Name).ToList();
                if (selectedProfileNames.Any())
                {
                    _logger.LogInformation("ResetSelectedActiveProfilesCommand - Selected profiles: {Profiles}", string.Join(", ", selectedProfileNames));
                }
                
                if (!selectedProfileNames.Any())
                {
                    ProfileResetStatusMessage = "No modder profiles selected for reset.";
                    return;
                }

                var activeProfiles = _profileService.GetActiveProfiles();
                var optionsFolderPath = _pathService.OptionsDir;

                if (string.IsNullOrEmpty(optionsFolderPath))
                {
                    _logger.LogError("Options folder path is not configured. Cannot reset profiles.");
                    ProfileResetStatusMessage = "Error: Options folder path not configured. Modder profile reset aborted.";
                    return;
                }

                if (activeProfiles == null || !activeProfiles.Any())
                {
                    ProfileResetStatusMessage = "No active modder profiles found to reset.";
                    return;
                }

                // Only marked names that also belong to active profiles are reset. Example: with A
                // and B marked and A and C active, only A is reset and removed from the selection;
                // B stays in SelectedProfileNames and C is untouched.
                var profilesToReset = activeProfiles.Where(p => selectedProfileNames.Contains(p.Name)).ToList();
                if (!profilesToReset.Any())
                {
                    ProfileResetStatusMessage = "Selected modder profiles not found in active modder profiles.";
                    return;
                }

                var anyDeletionFailed = false;
                foreach (var profile in profilesToReset)
                {
                    var succeeded = await ResetProfileAsync(profile, optionsFolderPath);
                    if (!succeeded) anyDeletionFailed = true;
                }

                // Every processed profile is removed from the selection, even one whose reset
                // partly failed. List.Remove drops only the first match, so a name stored twice
                // would leave one copy behind.
                var profilesToRemoveFromSelection = profilesToReset.Select(p => p.Name).ToList();
                foreach (var name in profilesToRemoveFromSelection)
                {
                    _settingsService.Settings.SelectedProfileNames.Remove(name);
                }

                await _settingsService.SaveSettingsAsync();

                SelectedProfileNames = new List<string>(_settingsService.Settings.SelectedProfileNames);
                UpdateProfileDisplayItems();
                
                // A fresh empty collection clears the dialog's marks, so the next run starts with
                // nothing selected.
                SelectedProfileItemsForReset = new ObservableCollection<ProfileDisplayItem>();

                if (anyDeletionFailed)
                {
                    // profilesToReset.Count counts every processed profile, whether or not its
                    // reset failed.
                    ProfileResetStatusMessage = $"Selected modder profiles reset with some errors.\n{profilesToReset.Count} modder profile(s) processed. See logs for details.";
                    _logger.LogWarning("ResetSelectedActiveProfilesCommand completed with errors. Selected profiles processed: {Count}", profilesToReset.Count);
                }
                else
                {
                    ProfileResetStatusMessage = $"Selected modder profiles reset successfully.\n{profilesToReset.Count} modder profile(s) have been reset and removed.";
                    _logger.LogInformation("ResetSelectedActiveProfilesCommand completed successfully. Profiles reset: {Count}", profilesToReset.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An unexpected error occurred during ResetSelectedActiveProfilesCommand execution.");
                ProfileResetStatusMessage = "Selected modder profile reset failed due to an unexpected error.\nSee logs for details.";
            }
        });

        OpenDiscordCommand = ReactiveCommand.Create(() =>
        {
            try
            {
                const string url = "https://discord.gg/example-invite";
                _logger.LogInformation("Opening Discord link: discord.gg/example-invite");
                // UseShellExecute hands the link to the operating system's default handler;
                // without it, .NET would try to start the URL as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open Discord link");
            }
        });

        OpenUrlCommand = ReactiveCommand.Create((string url) =>
        {
            try
            {
                // A blank or null parameter is rejected before Process.Start, so only a warning is
                // logged.
                if (string.IsNullOrWhiteSpace(url))
                {
                    _logger.LogWarning("Attempted to open an empty or null URL.");
                    return;
                }
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure from the operating system, such as having no handler for the link,
                // is logged together with the URL.
                _logger.LogError(ex, "Failed to open URL: {Url}", url);
            }
        });
    }

    /// <summary>
    /// Resets one profile in three independent steps: it clears and saves its stored source state,
    /// deletes its catalogue file, then deletes its staged folder under optionsFolderPath. Each
    /// step runs even if an earlier one failed, and the method returns false if any step threw.
    /// </summary>
    private async Task<bool> ResetProfileAsync(Profile profile, string optionsFolderPath)
    {
        bool succeeded = true;

        // Resolve staged directory name based on Path vs Creator logic.
        var folderContext = string.IsNullOrWhiteSpace(profile.Path) ? profile.Creator : profile.Path;
        // This name must be computed before the first try block sets profile.Path to empty;
        // otherwise profiles that have a Path would fall back to Creator and point at the wrong
        // folder.
        var stagedDirectoryName = _fileSystemService.SanitizeFolderName(folderContext);

        try
        {
            // Every field that ties the profile to a source folder is emptied before saving. If
            // SaveProfileAsync throws, the in-memory object still holds the cleared values.
            profile.SquadFiles = new List<SquadFile>();
            profile.SourcePath = string.Empty;
            profile.SourceSignature = null;
            profile.SourceIdentity = null;
            profile.SourcePathHistory = new List<string>();
            profile.Path = string.Empty;
            profile.LastRefreshed = null;
            await _profileService.SaveProfileAsync(profile);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reset profile state for: {ProfileName}", profile.Name);
            succeeded = false;
        }

        try
        {
            // A blank CataloguePath, or a file that no longer exists, is skipped and not counted
            // as a failure.
            if (!string.IsNullOrWhiteSpace(profile.CataloguePath) && File.Exists(profile.CataloguePath))
            {
                await _fileSystemService.DeleteFileAsync(profile.CataloguePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete catalogue for profile: {ProfileName}", profile.Name);
            succeeded = false;
        }

        // An empty sanitized name would make the combined path equal optionsFolderPath itself, so
        // the folder step is skipped and the result reflects only the first two steps.
        if (string.IsNullOrEmpty(stagedDirectoryName))
        {
            _logger.LogWarning("Profile '{ProfileName}' has no name/identifier; skipping staged folder deletion.", profile.Name);
            return succeeded;
        }

        // If stagedDirectoryName were rooted, Path.Combine would return it unchanged and ignore
        // optionsFolderPath; the check below then rejects it unless it lies inside the options
        // folder.
        var profileDataPath = Path.Combine(optionsFolderPath, stagedDirectoryName);
        
        // Safety verification before actually deleting
        var fullOptionsPath = Path.GetFullPath(optionsFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Both paths are made absolute and stripped of trailing separators so the prefix test
        // compares like with like. Example: options C:\Opt\ becomes C:\Opt, and a staged name Team
        // gives C:\Opt\Team, which starts with C:\Opt\ and passes; a result of C:\Opt or C:\Other
        // fails.
        var fullProfilePath = Path.GetFullPath(profileDataPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        
        // Appending the separator to the prefix stops a sibling such as C:\OptExtra from passing
        // as a folder inside C:\Opt; the comparison ignores case.
        if (!fullProfilePath.StartsWith(fullOptionsPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fullProfilePath, fullOptionsPath, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError("Attempted to delete an invalid or unsafe path: {Path}. Operation aborted for this profile. OptionsPath: {Options}, ProfilePath: {Profile}", profileDataPath, optionsFolderPath, stagedDirectoryName);
            // A rejected path is logged and skipped, but the skip alone does not turn the result
            // to false.
            return succeeded;
        }

        try
        {
            await _fileSystemService.DeleteDirectoryRecursiveAsync(profileDataPath);
        }
        catch (DirectoryNotFoundException)
        {
            // A missing folder counts as already reset, so succeeded keeps its value.
            _logger.LogInformation("Profile data directory not found, no action needed: {Path}", profileDataPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete profile data directory: {Path}", profileDataPath);
            succeeded = false;
        }

        return succeeded;
    }

    /// <summary>
    /// Copies the dialog's properties into the shared AppSettings, persists them, and closes the
    /// dialog with true only on success. On failure it restores the earlier values into
    /// AppSettings, sets SettingsErrorMessage and leaves the dialog open.
    /// </summary>
    internal async Task SaveSettingsAsync()
    {
        // Returns at once while a save is running, so a second call made during a save does
        // nothing.
        if (IsSavingSettings)
            return;

        SettingsErrorMessage = string.Empty;
        IsSavingSettings = true;
        // A feature is requested only when its gate reports IsAvailable and the user's toggle is
        // on; an unavailable feature is saved as off whatever the toggle shows.
        var experimentalRequested = _experimentalFeatureGate.IsAvailable && ExperimentalEnabled;
        var gameplayBuilderRequested = _gameplayBuilderFeatureGate.IsAvailable && GameplayBuilderEnabled;
        // A snapshot of the editable values, taken before any of them change; the finally block
        // copies it back if persisting fails.
        var savedSettings = CopyEditableSettings(_settingsService.Settings);
        var saveSucceeded = false;

        // Turning a feature off takes effect on the gate at once, before the save, so it stays off
        // for this session even if persisting fails. Turning one on waits for a successful save
        // below.
        if (!experimentalRequested)
            _experimentalFeatureGate.SetEnabled(false);

        if (!gameplayBuilderRequested)
            _gameplayBuilderFeatureGate.SetEnabled(false);

        try
        {
            // Writes go straight into the service's live Settings object, which is why a failed
            // save must roll them back.
            var settings = _settingsService.Settings;
            settings.FifaModManagerExecutablePath = FifaModManagerPath;
            settings.CloseAppAfterFmmApply = CloseAppAfterFmmApply;
            settings.DeleteModsOnFmmClear = DeleteModsOnFmmClear;
            settings.UseDefaultFmmProfile = UseDefaultFmmProfile;
            settings.ClearTargetFmmProfileBeforeApply = ClearTargetFmmProfileBeforeApply;
            settings.AutoClearTempFiles = AutoClearTempFiles;
            settings.DetectNewerSourceVersions = DetectNewerSourceVersions;
            settings.AutoResolveRenamedSourceFolders = AutoResolveRenamedSourceFolders;
            settings.FcGameFolderPath = FcGameFolderPath;
            settings.LiveEditorExecutablePath = LiveEditorPath;
            settings.FcTempFolderPath = FcTempFolderPath;
            settings.SquadFileLocationPath = SquadFileLocationPath;
            settings.PresetExportFormat = PresetExportFormat;
            settings.LinkModsIntoFmm = LinkModsIntoFmm;
            settings.Experimental.Enabled = experimentalRequested;
            settings.Experimental.GameplayBuilderEnabled = gameplayBuilderRequested;

            // TrySaveSettingsAsync reports failure through its result, and any exception it throws
            // is caught below; both cases leave saveSucceeded false.
            saveSucceeded = await _settingsService.TrySaveSettingsAsync();

            if (saveSucceeded)
            {
                // Gates are switched on only here. For features that were not requested, this
                // repeats the earlier SetEnabled(false).
                _experimentalFeatureGate.SetEnabled(experimentalRequested);
                _gameplayBuilderFeatureGate.SetEnabled(gameplayBuilderRequested);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Settings could not be saved ({ErrorType}).", ex.GetType().Name);
        }
        finally
        {
            if (!saveSucceeded)
            {
                // Restores every editable value from the snapshot into the live settings.
                CopyEditableSettings(savedSettings, _settingsService.Settings);

                // The snapshot may still say enabled, but the gate was already turned off above,
                // so the in-memory flag is forced off to match the gate for this session.
                if (!experimentalRequested)
                    _settingsService.Settings.Experimental.Enabled = false;

                if (!gameplayBuilderRequested)
                    _settingsService.Settings.Experimental.GameplayBuilderEnabled = false;

                // && binds tighter than ||, so each line tests one feature. Example:
                // Experimental.Enabled was saved as false, the user turns it on and the save
                // fails; experimentalRequested is true while the snapshot says false, so this is
                // true and the first message is shown.
                var unsavedChangesAreOff =
                    experimentalRequested && !savedSettings.Experimental.Enabled ||
                    gameplayBuilderRequested && !savedSettings.Experimental.GameplayBuilderEnabled;
                // Example: GameplayBuilderEnabled was saved as true and the user turns it off;
                // gameplayBuilderRequested is false while the snapshot says true, so this is true
                // and the second message applies unless the first condition already matched.
                var savedSettingsOffWasRequested =
                    !experimentalRequested && savedSettings.Experimental.Enabled ||
                    !gameplayBuilderRequested && savedSettings.Experimental.GameplayBuilderEnabled;

                // The first message wins when both conditions hold, for example when one feature
                // is turned on and the other off in the same failed save.
                SettingsErrorMessage = unsavedChangesAreOff
                    ? "Settings could not be saved. Beta features you turned on have not been enabled. Check that the app's settings folder is writable, then try Save again."
                    : savedSettingsOffWasRequested
                        ? "Settings could not be saved. Features switched off are off for this session, but the saved setting has not changed. Check that the app's settings folder is writable, then try Save again."
                        : "Settings could not be saved. Check that the app's settings folder is writable, then try Save again.";
            }

            // Cleared in finally, so an exception cannot leave Cancel disabled and cause every
            // later save to be ignored.
            IsSavingSettings = false;
        }

        if (!saveSucceeded)
            return;

        // Reached only after a successful save, once IsSavingSettings has been reset.
        await CloseDialogInteraction.Handle(true);
    }

    /// <summary>
    /// Copies the fields the dialog edits from source to destination, creating a new AppSettings
    /// when no destination is given; the one-argument form takes a snapshot and the two-argument
    /// form restores one. SelectedProfileNames and the experimental ServiceBaseUrl are not copied,
    /// so a rollback leaves them as they are.
    /// </summary>
    private static AppSettings CopyEditableSettings(AppSettings source, AppSettings? destination = null)
    {
        destination ??= new AppSettings();
        destination.FifaModManagerExecutablePath = source.FifaModManagerExecutablePath;
        destination.CloseAppAfterFmmApply = source.CloseAppAfterFmmApply;
        destination.DeleteModsOnFmmClear = source.DeleteModsOnFmmClear;
        destination.UseDefaultFmmProfile = source.UseDefaultFmmProfile;
        destination.ClearTargetFmmProfileBeforeApply = source.ClearTargetFmmProfileBeforeApply;
        destination.AutoClearTempFiles = source.AutoClearTempFiles;
        destination.DetectNewerSourceVersions = source.DetectNewerSourceVersions;
        destination.AutoResolveRenamedSourceFolders = source.AutoResolveRenamedSourceFolders;
        destination.FcGameFolderPath = source.FcGameFolderPath;
        destination.LiveEditorExecutablePath = source.LiveEditorExecutablePath;
        destination.FcTempFolderPath = source.FcTempFolderPath;
        destination.SquadFileLocationPath = source.SquadFileLocationPath;
        destination.PresetExportFormat = source.PresetExportFormat;
        destination.LinkModsIntoFmm = source.LinkModsIntoFmm;
        destination.Experimental.Enabled = source.Experimental.Enabled;
        destination.Experimental.GameplayBuilderEnabled = source.Experimental.GameplayBuilderEnabled;
        return destination;
    }

    /// <summary>
    /// Fills every property from the live settings, except the two feature toggles, which come from
    /// the gates' IsEnabled. The dialog therefore shows what is running this session, for example
    /// off after a failed save switched a feature off.
    /// </summary>
    private void LoadCurrentSettings()
    {
        FifaModManagerPath = _settingsService.Settings.FifaModManagerExecutablePath ?? string.Empty;
        FcGameFolderPath = _settingsService.Settings.FcGameFolderPath ?? string.Empty;
        LiveEditorPath = _settingsService.Settings.LiveEditorExecutablePath ?? string.Empty;
        CloseAppAfterFmmApply = _settingsService.Settings.CloseAppAfterFmmApply;
        DeleteModsOnFmmClear = _settingsService.Settings.DeleteModsOnFmmClear;
        UseDefaultFmmProfile = _settingsService.Settings.UseDefaultFmmProfile;
        ClearTargetFmmProfileBeforeApply = _settingsService.Settings.ClearTargetFmmProfileBeforeApply;
        AutoClearTempFiles = _settingsService.Settings.AutoClearTempFiles;
        DetectNewerSourceVersions = _settingsService.Settings.DetectNewerSourceVersions;
        AutoResolveRenamedSourceFolders = _settingsService.Settings.AutoResolveRenamedSourceFolders;
        // A null stored selection becomes an empty list; either way the view model gets its own
        // copy.
        SelectedProfileNames = new List<string>(_settingsService.Settings.SelectedProfileNames ?? new List<string>());
        PresetExportFormat = _settingsService.Settings.PresetExportFormat;
        LinkModsIntoFmm = _settingsService.Settings.LinkModsIntoFmm;
        ExperimentalEnabled = _experimentalFeatureGate.IsEnabled;
        GameplayBuilderEnabled = _gameplayBuilderFeatureGate.IsEnabled;
        // Must run after SelectedProfileNames is assigned, because the display items are built
        // from it.
        UpdateProfileDisplayItems();

        // Set folder paths with defaults if empty
        FcTempFolderPath = string.IsNullOrEmpty(_settingsService.Settings.FcTempFolderPath)
            ? GetDefaultFcTempFolderPath()
            : _settingsService.Settings.FcTempFolderPath;

        // Empty stored paths fall back to the path-service defaults. A default is written to
        // AppSettings only if the user then saves.
        SquadFileLocationPath = string.IsNullOrEmpty(_settingsService.Settings.SquadFileLocationPath)
            ? GetDefaultSquadFileLocationPath()
            : _settingsService.Settings.SquadFileLocationPath;
    }

    /// <summary>
    /// Both defaults come from _pathService.Game; LoadCurrentSettings and the two reset commands
    /// use them.
    /// </summary>
    private string GetDefaultFcTempFolderPath()
    {
        return _pathService.Game.DefaultTempPath;
    }

    private string GetDefaultSquadFileLocationPath()
    {
        return _pathService.Game.DefaultSquadPath;
    }

    /// <summary>
    /// Builds one display item per selected name, in selection order. It uses the active profile's
    /// DisplayName and LogoPath when a profile of that name exists, and the bare name with no logo
    /// otherwise. Example: a selection of [A, X] with only A active gives A with its display name
    /// and logo, then X shown as X.
    /// </summary>
    private void UpdateProfileDisplayItems()
    {
        // ToDictionary throws if two active profiles share a Name, so names must be unique among
        // active profiles.
        var profilesByName = _profileService.GetActiveProfiles().ToDictionary(profile => profile.Name, profile => profile);
        var displayItems = new List<ProfileDisplayItem>();

        foreach (var profileName in SelectedProfileNames)
        {
            if (profilesByName.TryGetValue(profileName, out var profile))
            {
                displayItems.Add(new ProfileDisplayItem
                {
                    Name = profileName,
                    DisplayName = profile.DisplayName,
                    LogoPath = profile.LogoPath
                });
            }
            else
            {
                displayItems.Add(new ProfileDisplayItem
                {
                    Name = profileName,
                    DisplayName = profileName,
                    LogoPath = string.Empty
                });
            }
        }

        // Assigning a new list raises the change notification, so bound views refresh.
        ProfileDisplayItems = displayItems;
    }
}
