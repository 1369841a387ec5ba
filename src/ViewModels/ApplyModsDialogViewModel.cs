/*
 * Backs a dialog that picks a target FMM profile and, optionally, a squad file to copy, and then
 * hands that choice back as a single result record. The host creates it with a storage service,
 * calls Initialize to fill the lists and defaults, and handles CloseDialogInteraction, which gets
 * one result each time Apply or Cancel runs. Choosing a squad profile refills the squad file list
 * and selects its first entry, so the two selections stay matched. Apply asks the storage service
 * for the squad file's source path only when copying is switched on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using FCModHub.Models;
using FCModHub.Services;
using ReactiveUI;
using System.Threading.Tasks;

namespace FCModHub.ViewModels;

/// <summary>
/// Confirmed is false for a cancel; then SelectedFmmProfileName is empty and both squad fields are
/// null.
/// </summary>
public sealed record ApplyModsDialogResult(
    bool Confirmed,
    string SelectedFmmProfileName,
    string GameKey,
    bool ClearTargetFmmProfileBeforeApply,
    bool ClearTempFiles,
    string? SquadFileSourcePath,
    string? SquadFileName);

public class ApplyModsDialogViewModel : ViewModelBase
{
    private readonly IModStorageService _modStorageService;

    private string _gameKey = string.Empty;
    private string _selectedFmmProfileName = string.Empty;
    private string _tempFolderPath = string.Empty;
    private string _squadDestinationPath = string.Empty;
    private string _warningMessage = string.Empty;
    private Profile? _selectedSquadProfile;
    private SquadFile? _selectedSquadFile;
    private bool _clearTargetFmmProfileBeforeApply;
    private bool _clearTempFiles;
    private bool _copySquadFile;

    public ObservableCollection<string> AvailableFmmProfiles { get; } = new();
    public ObservableCollection<Profile> AvailableSquadProfiles { get; } = new();
    public ObservableCollection<SquadFile> AvailableSquadFiles { get; } = new();

    public string GameKey
    {
        get => _gameKey;
        private set => this.RaiseAndSetIfChanged(ref _gameKey, value);
    }

    public string SelectedFmmProfileName
    {
        get => _selectedFmmProfileName;
        set => this.RaiseAndSetIfChanged(ref _selectedFmmProfileName, value);
    }

    public Profile? SelectedSquadProfile
    {
        get => _selectedSquadProfile;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedSquadProfile, value);
            // The refill runs on every assignment, even when RaiseAndSetIfChanged saw no change,
            // so the selected file is reset to the first file of the profile.
            RefreshAvailableSquadFiles();
        }
    }

    public SquadFile? SelectedSquadFile
    {
        get => _selectedSquadFile;
        set => this.RaiseAndSetIfChanged(ref _selectedSquadFile, value);
    }

    public bool ClearTargetFmmProfileBeforeApply
    {
        get => _clearTargetFmmProfileBeforeApply;
        set => this.RaiseAndSetIfChanged(ref _clearTargetFmmProfileBeforeApply, value);
    }

    public bool ClearTempFiles
    {
        get => _clearTempFiles;
        set => this.RaiseAndSetIfChanged(ref _clearTempFiles, value);
    }

    public bool CopySquadFile
    {
        get => _copySquadFile;
        set
        {
            this.RaiseAndSetIfChanged(ref _copySquadFile, value);
            // The Can* flags are computed and raise nothing themselves, so a change to
            // CopySquadFile must announce them for bound controls to refresh.
            this.RaisePropertyChanged(nameof(CanSelectSquadProfile));
            this.RaisePropertyChanged(nameof(CanSelectSquadFile));
        }
    }

    public string TempFolderPath
    {
        get => _tempFolderPath;
        private set => this.RaiseAndSetIfChanged(ref _tempFolderPath, value);
    }

    public string SquadDestinationPath
    {
        get => _squadDestinationPath;
        private set => this.RaiseAndSetIfChanged(ref _squadDestinationPath, value);
    }

    public string WarningMessage
    {
        get => _warningMessage;
        private set => this.RaiseAndSetIfChanged(ref _warningMessage, value);
    }

    /// <summary>
    /// These flags depend on the collections but are not raised when the collections change;
    /// Initialize and RefreshAvailableSquadFiles raise them after refilling.
    /// </summary>
    public bool HasSquadProfiles => AvailableSquadProfiles.Count > 0;
    public bool HasSquadFiles => AvailableSquadFiles.Count > 0;
    public bool CanSelectSquadProfile => CopySquadFile && HasSquadProfiles;
    public bool CanSelectSquadFile => CopySquadFile && HasSquadFiles;

    public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public Interaction<ApplyModsDialogResult, Unit> CloseDialogInteraction { get; } = new();

    public ApplyModsDialogViewModel(IModStorageService modStorageService)
    {
        _modStorageService = modStorageService;

        // Apply is enabled only while a non-blank profile name is selected; if discovery returns
        // no profiles, the name becomes empty and Apply stays disabled.
        var canApply = this.WhenAnyValue(x => x.SelectedFmmProfileName)
            .Select(profileName => !string.IsNullOrWhiteSpace(profileName));

        ApplyCommand = ReactiveCommand.CreateFromTask(ApplyAsync, canApply);
        CancelCommand = ReactiveCommand.CreateFromTask(CancelAsync);
    }

    /// <summary>
    /// Every collection is cleared before it is refilled, so a second call replaces the earlier
    /// state rather than adding to it.
    /// </summary>
    public void Initialize(
        FmmProfileDiscoveryResult discoveryResult,
        IEnumerable<Profile> squadProfiles,
        string initialFmmProfileName,
        bool clearTargetFmmProfileBeforeApply,
        bool clearTempFiles,
        string tempFolderPath,
        string squadDestinationPath)
    {
        GameKey = discoveryResult.GameKey;
        TempFolderPath = tempFolderPath;
        SquadDestinationPath = squadDestinationPath;
        ClearTargetFmmProfileBeforeApply = clearTargetFmmProfileBeforeApply;
        ClearTempFiles = clearTempFiles;

        AvailableFmmProfiles.Clear();
        foreach (var profileName in discoveryResult.ProfileNames)
            AvailableFmmProfiles.Add(profileName);

        // The caller's name is kept only if discovery found it; otherwise the first discovered
        // profile is used, or an empty string when there are none.
        SelectedFmmProfileName = AvailableFmmProfiles.Contains(initialFmmProfileName)
            ? initialFmmProfileName
            : AvailableFmmProfiles.FirstOrDefault() ?? string.Empty;

        AvailableSquadProfiles.Clear();
        // Profiles whose SquadFiles is null or empty are dropped, so each listed profile offers at
        // least one file.
        foreach (var profile in squadProfiles.Where(profile => profile.SquadFiles?.Any() == true))
            AvailableSquadProfiles.Add(profile);

        // Copying always starts switched off, whatever the previous session chose.
        CopySquadFile = false;
        // This assignment goes through the setter, which fills AvailableSquadFiles and picks its
        // first file; with no profiles it is null and the file list ends empty.
        SelectedSquadProfile = AvailableSquadProfiles.FirstOrDefault();

        WarningMessage = AvailableSquadProfiles.Count == 0
            ? "No squad files are available in the active modder profiles."
            : string.Empty;

        this.RaisePropertyChanged(nameof(HasSquadProfiles));
        this.RaisePropertyChanged(nameof(CanSelectSquadProfile));
    }

    private void RefreshAvailableSquadFiles()
    {
        AvailableSquadFiles.Clear();
        SelectedSquadFile = null;

        if (SelectedSquadProfile?.SquadFiles != null)
        {
            foreach (var squadFile in SelectedSquadProfile.SquadFiles)
                AvailableSquadFiles.Add(squadFile);
        }

        // The result is the first file of the new profile, or null when the profile is null or has
        // no files.
        SelectedSquadFile = AvailableSquadFiles.FirstOrDefault();

        this.RaisePropertyChanged(nameof(HasSquadFiles));
        this.RaisePropertyChanged(nameof(CanSelectSquadFile));
    }

    private async Task ApplyAsync()
    {
        // The path is null when copying is off, and also when no profile or no file is selected.
        var squadSourcePath = CopySquadFile ? BuildSquadSourcePath() : null;

        // SquadFileName is filled from the selection even when copying is off, so it is
        // SquadFileSourcePath that shows whether a copy was requested.
        var result = new ApplyModsDialogResult(
            true,
            SelectedFmmProfileName,
            GameKey,
            ClearTargetFmmProfileBeforeApply,
            ClearTempFiles,
            squadSourcePath,
            SelectedSquadFile?.Name);

        await CloseDialogInteraction.Handle(result);
    }

    private async Task CancelAsync()
    {
        // A cancel still reports the game key and both clear flags, but empties the profile name
        // and the squad fields.
        await CloseDialogInteraction.Handle(new ApplyModsDialogResult(
            false,
            string.Empty,
            GameKey,
            ClearTargetFmmProfileBeforeApply,
            ClearTempFiles,
            null,
            null));
    }

    private string? BuildSquadSourcePath()
    {
        if (SelectedSquadProfile == null || SelectedSquadFile == null)
            return null;

        // The storage service turns the chosen profile and file into a full source path.
        return _modStorageService.ResolveSquadFilePath(SelectedSquadProfile, SelectedSquadFile);
    }
}
