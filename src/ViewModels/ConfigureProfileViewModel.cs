/*
 * Runs a dialog that lets the user pick a mod folder for a profile and then rebuilds that
 * profile's data from it. The folder picker and dialog closing go through ReactiveUI interactions
 * that the view handles. Saving validates the folder, indexes squad files, generates the
 * catalogue, captures source signature and identity, then persists the profile, reporting each
 * stage through StatusMessage. IsProcessing gates both Save and Cancel and, together with
 * StatusMessage, drives the derived ShowStatusMessageWhenNotProcessing flag. A parameterless
 * constructor builds a design-time instance with null services and no-op Browse and Save commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using FCModHub.Models;
using FCModHub.Services;
using ReactiveUI;
using System.Threading;

namespace FCModHub.ViewModels;

public class ConfigureProfileViewModel : ViewModelBase
{
    /// <summary>
    /// The services are null only in the design-time constructor; SaveConfigurationAsync
    /// dereferences them with the null-forgiving operator, and it is wired up only by the
    /// service-taking constructor.
    /// </summary>
    private readonly ILogger<ConfigureProfileViewModel>? _logger;
    private readonly IProfileService? _profileService;
    private readonly ICatalogueService? _catalogueService;
    private readonly ISquadFileService? _squadFileService;
    private readonly ISourcePathResolutionService? _sourcePathResolutionService;
    private readonly ISourceSignatureService? _sourceSignatureService;
    private Profile? _profileToConfigure;
    private string _profileDisplayName = string.Empty;
    private string _creatorName = string.Empty;
    private string _logoPath;
    private string _selectedModPath = string.Empty;
    private bool _isProcessing;
    private string _statusMessage = string.Empty;
    /// <summary>
    /// Backs ShowStatusMessageWhenNotProcessing: true only when not processing and the status text
    /// is non-empty, e.g. after an error message once IsProcessing has dropped back to false.
    /// </summary>
    private readonly ObservableAsPropertyHelper<bool> _showStatusMessageWhenNotProcessing;

    // Interactions for UI interaction
    public Interaction<FolderPickerOpenOptions, IStorageFolder?> ShowFolderPickerDialogInteraction { get; }
    /// <summary>
    /// The bool passed to the handler is true after a successful save and false on cancel.
    /// </summary>
    public Interaction<bool, Unit> CloseDialogInteraction { get; }

    public Profile? ProfileToConfigure
    {
        get => _profileToConfigure;
        set => this.RaiseAndSetIfChanged(ref _profileToConfigure, value);
    }

    public string ProfileDisplayName
    {
        get => _profileDisplayName;
        set => this.RaiseAndSetIfChanged(ref _profileDisplayName, value);
    }

    public string CreatorName
    {
        get => _creatorName;
        set => this.RaiseAndSetIfChanged(ref _creatorName, value);
    }

    public string LogoPath
    {
        get => _logoPath;
        set => this.RaiseAndSetIfChanged(ref _logoPath, value);
    }

    public string SelectedModPath
    {
        get => _selectedModPath;
        set => this.RaiseAndSetIfChanged(ref _selectedModPath, value);
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        set => this.RaiseAndSetIfChanged(ref _isProcessing, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public ReactiveCommand<Unit, Unit> BrowseCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public bool ShowStatusMessageWhenNotProcessing => _showStatusMessageWhenNotProcessing.Value;

    /// <summary>
    /// Design-time constructor: a sample profile fills the display fields, and Cancel is the only
    /// command that does anything.
    /// </summary>
    public ConfigureProfileViewModel()
    {
        _logger = null;
        _profileService = null;
        _catalogueService = null;
        _squadFileService = null;
        _sourcePathResolutionService = null;
        _sourceSignatureService = null;
        ProfileToConfigure = new Profile { Name = "Design Time Profile", Creator = "Designer", LogoPath = "avares://FCModHub/Assets/default_logo_placeholder.png" };
        ProfileDisplayName = ProfileToConfigure.DisplayName;
        CreatorName = ProfileToConfigure.Creator ?? "Unknown Creator";
        LogoPath = ProfileToConfigure.LogoPath;

        ShowFolderPickerDialogInteraction = new Interaction<FolderPickerOpenOptions, IStorageFolder?>();
        CloseDialogInteraction = new Interaction<bool, Unit>();

        BrowseCommand = ReactiveCommand.Create(() => { });
        SaveCommand = ReactiveCommand.Create(() => { });
        // Unlike the runtime Cancel, this one has no canExecute condition.
        CancelCommand = ReactiveCommand.CreateFromTask(async () => await CloseDialogInteraction.Handle(false));

        _showStatusMessageWhenNotProcessing = this.WhenAnyValue(
            x => x.IsProcessing,
            x => x.StatusMessage,
            (processing, status) => !processing && !string.IsNullOrEmpty(status)
        ).ToProperty(this, x => x.ShowStatusMessageWhenNotProcessing);
    }

    /// <summary>
    /// profileToConfigure may be null; the display fields then fall back to "Unknown Profile" and
    /// "Unknown Creator", and Save reports an error instead of doing any work.
    /// </summary>
    public ConfigureProfileViewModel(
        ILogger<ConfigureProfileViewModel> logger,
        IProfileService profileService,
        ICatalogueService catalogueService,
        ISquadFileService squadFileService,
        ISourcePathResolutionService sourcePathResolutionService,
        ISourceSignatureService sourceSignatureService,
        Profile? profileToConfigure)
    {
        _logger = logger;
        _profileService = profileService;
        _catalogueService = catalogueService;
        _squadFileService = squadFileService;
        _sourcePathResolutionService = sourcePathResolutionService;
        _sourceSignatureService = sourceSignatureService;
        ProfileToConfigure = profileToConfigure;
        ProfileDisplayName = ProfileToConfigure?.DisplayName ?? "Unknown Profile";
        CreatorName = ProfileToConfigure?.Creator ?? "Unknown Creator";
        LogoPath = ProfileToConfigure?.LogoPath;

        ShowFolderPickerDialogInteraction = new Interaction<FolderPickerOpenOptions, IStorageFolder?>();
        CloseDialogInteraction = new Interaction<bool, Unit>();

        BrowseCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // The title is built from the current display values each time Browse runs.
            var options = new FolderPickerOpenOptions { Title = $"Select Mod Folder for {CreatorName} ({ProfileDisplayName})", AllowMultiple = false };
            var result = await ShowFolderPickerDialogInteraction.Handle(options);
            if (result != null)
            {
                // Prefers the local file-system path and falls back to the storage item's URI text
                // when no local path is available.
                SelectedModPath = result.TryGetLocalPath() ?? result.Path.ToString();
            }
        });

        // Re-evaluated only when SelectedModPath or IsProcessing changes, so Directory.Exists
        // reflects the folder at that moment; ValidateModPath checks the folder again when saving.
        var canSave = this.WhenAnyValue(
            x => x.SelectedModPath,
            x => x.IsProcessing,
            (path, processing) => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) && !processing
        );

        SaveCommand = ReactiveCommand.CreateFromTask(SaveConfigurationAsync, canSave);
        // Disabled while processing, so the dialog cannot be closed in the middle of a save.
        CancelCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            await CloseDialogInteraction.Handle(false);
        }, this.WhenAnyValue(x => x.IsProcessing, isProcessing => !isProcessing));

        _showStatusMessageWhenNotProcessing = this.WhenAnyValue(
            x => x.IsProcessing,
            x => x.StatusMessage,
            (processing, status) => !processing && !string.IsNullOrEmpty(status)
        ).ToProperty(this, x => x.ShowStatusMessageWhenNotProcessing);
    }

    /// <summary>
    /// Each step depends on the one before: indexing fills SquadFiles before the catalogue,
    /// signature and identity services receive the profile, and the profile is written only after
    /// all of them succeed.
    /// </summary>
    private async Task SaveConfigurationAsync()
    {
        // Returns before IsProcessing is set, so the command stays enabled and the error is shown
        // through ShowStatusMessageWhenNotProcessing.
        if (ProfileToConfigure == null)
        {
            _logger?.LogError("SaveConfigurationAsync called but ProfileToConfigure is null.");
            StatusMessage = "Error: Modder profile data is missing. Cannot save.";
            IsProcessing = false;
            return;
        }

        // Setting this disables both Save and Cancel through their canExecute observables until
        // the finally block clears it.
        IsProcessing = true;
        StatusMessage = $"Processing mods for {CreatorName}...";
        try
        {
            var (isValid, error) = ValidateModPath(SelectedModPath);
            if (!isValid)
            {
                StatusMessage = $"Error: {error}";
                _logger?.LogWarning("Selected path validation failed for {CreatorName}: {Error}", CreatorName, error);
                IsProcessing = false;
                return;
            }

            // Progress<T> posts reports to the synchronization context that is current when it is
            // created, here before any await, so service progress updates StatusMessage on that
            // context.
            var progress = new Progress<string>(message => {
                StatusMessage = message;
            });

            // Assigned before indexing, so if a later step throws, the in-memory profile keeps the
            // new path even though it was never saved.
            ProfileToConfigure.SourcePath = SelectedModPath;

            StatusMessage = "Indexing squad files...";
            ProfileToConfigure.SquadFiles = await _squadFileService!.IndexSquadFilesAsync(SelectedModPath, progress);
            _logger?.LogInformation("Processed {SquadFileCount} squad files for {CreatorName}", ProfileToConfigure.SquadFiles.Count, CreatorName);

            StatusMessage = "Squad files processed. Generating mod catalogue...";

            // Timestamp is UTC and is set before catalogue generation, so the services below see
            // it.
            ProfileToConfigure.LastRefreshed = DateTime.UtcNow;

            _logger?.LogInformation("Generating catalogue for profile {ProfileName}.", ProfileDisplayName);
            // CancellationToken.None means the steps cannot be cancelled once started; Cancel is
            // also disabled while they run.
            await _catalogueService!.GenerateCatalogueAsync(ProfileToConfigure, CancellationToken.None);

            await _sourceSignatureService!.CaptureAsync(ProfileToConfigure, CancellationToken.None);
            await _sourcePathResolutionService!.EnsureSourceIdentityAsync(ProfileToConfigure, CancellationToken.None);

            StatusMessage = "Catalogue generated. Updating modder profile...";

            // Checked only after the catalogue and identity work has finished, so that work is
            // done but not persisted when this path is missing.
            if (string.IsNullOrWhiteSpace(ProfileToConfigure.JsonPath))
            {
                _logger?.LogError("ProfileToConfigure.JsonPath is not set. Cannot save profile configuration. This indicates an upstream issue.");
                StatusMessage = "Error: Modder profile save path is missing.";
                IsProcessing = false;
                return;
            }

            await _profileService!.SaveProfileAsync(ProfileToConfigure);
            StatusMessage = "Configuration saved successfully!";
            _logger?.LogInformation("Profile {ProfileName} configuration saved successfully.", ProfileDisplayName);

            // IsProcessing stays true during the delay, keeping both buttons disabled until the
            // dialog closes.
            await Task.Delay(1500); // Give user time to read the message
            await CloseDialogInteraction.Handle(true);
        }
        catch (Exception ex)
        {
            // Any failure from validation, indexing, the services or saving ends up here; the
            // finally block then re-enables Save so the user can retry.
            StatusMessage = $"Error: {ex.Message}";
            _logger?.LogError(ex, "Error saving configuration for profile {ProfileName}, creator {CreatorName}", ProfileDisplayName, CreatorName);
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Returns (true, "") for a readable directory that contains at least one .fifamod file
    /// anywhere beneath it; otherwise returns false with a user-facing message.
    /// </summary>
    private (bool IsValid, string Error) ValidateModPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return (false, "Selected path is not a valid directory.");
        }

        var allowedExtensions = new HashSet<string> { ".fifamod" };
        try
        {
            // The search recurses into all subdirectories, and extensions are lowercased first, so
            // a folder holding only "notes.txt" and "sub/kit.FifaMod" passes the check.
            if (!Directory.GetFiles(path, "*.*", SearchOption.AllDirectories).Any(f => allowedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
            {
                return (false, $"Selected path does not contain any expected mod files ({string.Join(", ", allowedExtensions)}).");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from enumerating the folder (e.g. access denied) become a validation
            // failure instead of reaching the caller.
            _logger?.LogError(ex, "Error validating mod path contents for path: {Path}", path);
            return (false, $"Error accessing path contents: {ex.Message}");
        }

        return (true, string.Empty);
    }
}
