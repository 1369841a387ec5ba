/*
 * Drives a dialog that refreshes a chosen set of profiles. The constructor wraps each given
 * profile in a row view model and builds commands whose enablement depends on IsRefreshing and on
 * row selection. StartVersionDiscoveryAsync can scan each profile's current source folder for
 * newer version folders and attach them to rows as candidates; both refresh paths cancel that scan
 * before they start. A batch refresh sends every selected profile to the profile service in one
 * call and writes each result back to its row. Picking a candidate instead switches one profile's
 * source path and refreshes that profile alone, and both paths close the dialog through
 * CloseDialogInteraction once everything they checked succeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using FCModHub.Models;
using FCModHub.Services;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace FCModHub.ViewModels;

/// <summary>
/// ViewModel for refreshing selected profiles
/// </summary>
public class RefreshProfilesViewModel : ViewModelBase
{
    private readonly IProfileService _profileService;
    private readonly ISourcePathResolutionService _sourcePathResolutionService;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<RefreshProfilesViewModel> _logger;
    /// <summary>
    /// Created only when a discovery scan actually starts; until then it is null, and
    /// CancelVersionDiscovery does nothing.
    /// </summary>
    private CancellationTokenSource? _versionDiscoveryCancellationTokenSource;
    /// <summary>
    /// Set before the settings check, so discovery runs at most once per instance, even if the
    /// setting was off on the first call.
    /// </summary>
    private bool _hasStartedVersionDiscovery;

    private bool _isRefreshing;
    /// <summary>
    /// Set once a refresh call has returned or thrown; the progress callbacks check it so a report
    /// that arrives late cannot overwrite the final status message.
    /// </summary>
    private bool _isProcessingComplete;
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Command to refresh selected profiles
    /// </summary>
    public ReactiveCommand<Unit, Unit> RefreshSelectedCommand { get; }

    /// <summary>
    /// Command to exit without refreshing
    /// </summary>
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    /// <summary>
    /// Command to select all profiles
    /// </summary>
    public ReactiveCommand<Unit, Unit> SelectAllCommand { get; }

    /// <summary>
    /// Command to deselect all profiles
    /// </summary>
    public ReactiveCommand<Unit, Unit> DeselectAllCommand { get; }

    /// <summary>
    /// Interaction to close the dialog
    /// </summary>
    public Interaction<Unit, Unit> CloseDialogInteraction { get; }

    /// <summary>
    /// Whether refresh is in progress
    /// </summary>
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set => this.RaiseAndSetIfChanged(ref _isRefreshing, value);
    }

    /// <summary>
    /// Status message for current operation
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    /// <summary>
    /// Collection of refreshable profiles
    /// </summary>
    public ObservableCollection<RefreshableProfileViewModel> ProfilesToRefresh { get; } = new();

    public RefreshProfilesViewModel(
        IProfileService profileService,
        ISourcePathResolutionService sourcePathResolutionService,
        ISettingsService settingsService,
        ILogger<RefreshProfilesViewModel> logger,
        IEnumerable<Profile> activeProfiles)
    {
        _profileService = profileService;
        _sourcePathResolutionService = sourcePathResolutionService;
        _settingsService = settingsService;
        _logger = logger;

        // Add all active profiles
        foreach (var profile in activeProfiles)
        {
            // Each row is given UseSourcePathCandidateAsync, which takes a row and a candidate and
            // refreshes that one profile from the candidate folder.
            var vm = new RefreshableProfileViewModel(profile, UseSourcePathCandidateAsync);
            ProfilesToRefresh.Add(vm);
        }

        // Re-evaluated whenever IsRefreshing or a row's IsSelected changes.
        var canRefresh = this.WhenAnyValue(x => x.IsRefreshing)
            .CombineLatest(
                ProfilesToRefresh.ToObservableChangeSet().AutoRefresh(p => p.IsSelected).ToCollection(),
                (refreshing, rows) => !refreshing && rows.Any(p => p.IsSelected));

        CloseDialogInteraction = new Interaction<Unit, Unit>();

        // Enabled only while no refresh runs and at least one row is selected; ReactiveCommand
        // also keeps it disabled while its own task is running.
        RefreshSelectedCommand = ReactiveCommand.CreateFromTask(ExecuteRefreshAsync, canRefresh);

        // Not gated on IsRefreshing, so it can close the dialog during a refresh; it does not
        // cancel the service call in progress.
        CancelCommand = ReactiveCommand.CreateFromTask(async () => 
            await CloseDialogInteraction.Handle(Unit.Default));

        // Both selection commands are disabled during either kind of refresh, batch or
        // single-candidate.
        var canSelectAll = this.WhenAnyValue(x => x.IsRefreshing, refreshing => !refreshing);
        SelectAllCommand = ReactiveCommand.Create(() => SetSelectionForAll(true), canSelectAll);
        DeselectAllCommand = ReactiveCommand.Create(() => SetSelectionForAll(false), canSelectAll);
    }

    /// <summary>
    /// Returns early when the setting is off or no row has an existing source folder. Discovery
    /// only attaches candidates to rows; it never changes a profile's source path.
    /// </summary>
    public async Task StartVersionDiscoveryAsync()
    {
        if (_hasStartedVersionDiscovery)
        {
            return;
        }

        _hasStartedVersionDiscovery = true;

        if (!_settingsService.Settings.DetectNewerSourceVersions)
        {
            return;
        }

        // For example, with three rows where one folder no longer exists on disk, only two are
        // scanned.
        var profilesToInspect = ProfilesToRefresh
            .Where(profile => !string.IsNullOrWhiteSpace(profile.Profile.SourcePath) && Directory.Exists(profile.Profile.SourcePath))
            .ToList();

        if (profilesToInspect.Count == 0)
        {
            return;
        }

        _versionDiscoveryCancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = _versionDiscoveryCancellationTokenSource.Token;
        var profilesWithCandidates = 0;

        try
        {
            StatusMessage = "Checking for possible new version folders...";

            foreach (var profileViewModel in profilesToInspect)
            {
                // Checked between profiles, so a cancel stops the loop before the next service
                // call and ends in the OperationCanceledException handler.
                cancellationToken.ThrowIfCancellationRequested();

                var resolution = await _sourcePathResolutionService.DiscoverVersionMigrationCandidatesAsync(
                    profileViewModel.Profile,
                    cancellationToken);
                // A refresh may have started while the service call was pending; returning here
                // leaves the status message to that refresh and attaches no stale candidates.
                if (IsRefreshing || cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Any other status, or an empty candidate list, leaves the row untouched.
                // IsRefreshSuccess is set to null so the row shows neither success nor failure.
                if (resolution.Status == SourcePathResolutionStatus.CandidateConfirmationRequired
                    && resolution.Candidates.Count > 0)
                {
                    profileViewModel.SetSourcePathCandidates(resolution.Candidates);
                    profileViewModel.RefreshStatus = "Possible new version found in source folder";
                    profileViewModel.IsRefreshSuccess = null;
                    profilesWithCandidates++;

                    _logger.LogInformation(
                        "Found {CandidateCount} possible new version folder(s) for {ProfileName}: {Candidates}",
                        resolution.Candidates.Count,
                        profileViewModel.Profile.Name,
                        string.Join("; ", resolution.Candidates.Select(candidate => $"{candidate.Path} ({candidate.Confidence:0.00})")));
                }
            }

            // For example, two rows with candidates gives "2 profile(s) have possible new
            // versions..."; with none, the checking message is cleared.
            StatusMessage = profilesWithCandidates > 0
                ? $"{profilesWithCandidates} profile(s) have possible new versions. Switch to one, or refresh to keep current folders."
                : string.Empty;
        }
        catch (OperationCanceledException)
        {
            // The message is cleared only when no refresh has taken it over.
            if (!IsRefreshing)
            {
                StatusMessage = string.Empty;
            }
        }
        catch (Exception ex)
        {
            // Any other error ends discovery with a warning; rows that already received candidates
            // keep them.
            _logger.LogWarning(ex, "Error checking for possible new version folders.");
            if (!IsRefreshing)
            {
                StatusMessage = string.Empty;
            }
        }
    }

    private void CancelVersionDiscovery()
    {
        _versionDiscoveryCancellationTokenSource?.Cancel();
    }

    private void SetSelectionForAll(bool isSelected)
    {
        foreach (var profile in ProfilesToRefresh)
        {
            profile.IsSelected = isSelected;
        }
    }

    /// <summary>
    /// Cancels discovery first so it stops writing candidates and status. Then it refreshes every
    /// selected row in one service call and maps the results back to rows by profile name.
    /// </summary>
    private async Task ExecuteRefreshAsync()
    {
        CancelVersionDiscovery();
        IsRefreshing = true;
        _isProcessingComplete = false;
        // The selection is captured once, so later changes do not affect this batch.
        var selectedProfiles = ProfilesToRefresh.Where(p => p.IsSelected).ToList();
        var profiles = selectedProfiles.Select(p => p.Profile).ToList();

        _logger.LogInformation("Starting refresh for {Count} profiles", profiles.Count);

        // Clear pending source path candidates
        foreach (var profile in selectedProfiles)
        {
            // Refreshing keeps the current folders, so pending candidates are cleared for the
            // selected rows; unselected rows keep theirs.
            profile.ClearSourcePathCandidates();
        }

        // Create progress reporter
        var progress = new Progress<RefreshProgress>(p =>
        {
            // Progress callbacks run after the report is posted, so this check drops reports that
            // arrive once processing is complete.
            if (!_isProcessingComplete)
            {
                StatusMessage = $"Refreshing {p.CurrentProfile.DisplayName}... {p.StatusMessage}";
            }
        });

        // Run refresh
        IEnumerable<RefreshResult> results;
        try
        {
            results = await _profileService.RefreshMultipleProfilesAsync(profiles, progress);
        }
        catch (Exception ex)
        {
            // A failed batch ends the refresh so the dialog's commands work again.
            _isProcessingComplete = true;
            StatusMessage = $"Refresh failed: {ex.Message}";
            _logger.LogError(ex, "Error refreshing {Count} profiles", profiles.Count);
            IsRefreshing = false;
            return;
        }

        // Set before the short delay so a queued progress report cannot replace the final summary.
        _isProcessingComplete = true;

        // Small delay to ensure user sees 100% completion
        await Task.Delay(50);

        // Update profile statuses
        foreach (var result in results)
        {
            // The first row with the same profile name gets the result; a result that matches no
            // row is skipped.
            var profileVm = ProfilesToRefresh.FirstOrDefault(p => p.Profile.Name == result.Profile.Name);
            if (profileVm != null)
            {
                ApplyRefreshResult(profileVm, result);
            }
        }

        // Update status
        var successCount = results.Count(r => r.Success);
        // For example, three results with two successes gives "2/3 succeeded", and the dialog
        // stays open. With zero results the counts are equal, so the success branch runs and the
        // dialog closes.
        var totalCount = results.Count();
        
        if (successCount == totalCount)
        {
            StatusMessage = $"✓ All {totalCount} profiles refreshed successfully";
            _logger.LogInformation("Successfully refreshed all {Count} profiles", totalCount);
            // Cleared before the delay so the commands are enabled again while the success message
            // shows.
            IsRefreshing = false;
            
            // Auto-close after successful refresh with a brief delay for user to see initial success message
            await Task.Delay(1500);
            
            await CloseDialogInteraction.Handle(Unit.Default);
        }
        else
        {
            StatusMessage = $"Refresh complete: {successCount}/{totalCount} succeeded";
            _logger.LogWarning("Partial refresh success: {SuccessCount}/{TotalCount} profiles", successCount, totalCount);
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Ignored while any refresh is running. Otherwise it points the profile at the candidate
    /// folder, refreshes that profile alone, and puts the old path back if the refresh fails or
    /// throws.
    /// </summary>
    private async Task UseSourcePathCandidateAsync(
        RefreshableProfileViewModel profileViewModel,
        SourcePathCandidate candidate)
    {
        if (IsRefreshing)
        {
            return;
        }

        CancelVersionDiscovery();
        IsRefreshing = true;
        _isProcessingComplete = false;

        // Kept both for rollback and as the old path passed to the identity migration.
        var originalSourcePath = profileViewModel.Profile.SourcePath;
        profileViewModel.ClearSourcePathCandidates();
        // The shared Profile object is changed before the refresh, so the service refreshes from
        // the candidate folder.
        profileViewModel.Profile.SourcePath = candidate.Path;
        profileViewModel.RefreshSourcePath();
        profileViewModel.RefreshStatus = "Refreshing from selected source folder...";
        profileViewModel.IsRefreshSuccess = null;
        _logger.LogInformation(
            "User selected source folder candidate for {ProfileName}: {SourcePath}",
            profileViewModel.Profile.Name,
            candidate.Path);

        var progress = new Progress<string>(message =>
        {
            if (!_isProcessingComplete)
            {
                StatusMessage = $"Refreshing {profileViewModel.DisplayName}... {message}";
            }
        });

        try
        {
            var result = await _profileService.RefreshProfileAsync(profileViewModel.Profile, progress);
            _isProcessingComplete = true;
            await Task.Delay(50);

            // A failed result puts the original path back; a migration is not attempted.
            if (!result.Success)
            {
                profileViewModel.Profile.SourcePath = originalSourcePath;
                profileViewModel.RefreshSourcePath();
            }
            else if (candidate.Method == SourcePathResolutionMethod.VersionDiscovery)
            {
                // Only candidates found by version discovery migrate the source identity;
                // candidates from other methods skip this and the extra save.
                await _sourcePathResolutionService.MigrateSourceIdentityAsync(
                    profileViewModel.Profile,
                    originalSourcePath);
                // The refresh saved the profile before the migration added the old folder to
                // SourcePathHistory, so it is saved again to keep that history.
                await _profileService.SaveProfileAsync(profileViewModel.Profile);
            }

            // The result's own candidates, if any, replace the row's list; otherwise the list is
            // cleared.
            ApplyRefreshResult(profileViewModel, result);
            StatusMessage = result.Success
                ? $"{profileViewModel.DisplayName} refreshed successfully"
                : $"{profileViewModel.DisplayName} refresh failed";

            // Closes only when every selected row now reports success. For example, a batch that
            // left one selected row failed, later fixed by this candidate, triggers the close.
            if (result.Success && AreAllSelectedProfilesSuccessful())
            {
                StatusMessage = "✓ All selected profiles refreshed successfully";
                _logger.LogInformation("Successfully refreshed all selected profiles after source path recovery.");
                IsRefreshing = false;
                await Task.Delay(1800);
                await CloseDialogInteraction.Handle(Unit.Default);
            }
        }
        catch (Exception ex)
        {
            // Once the refresh has returned, the profile was refreshed from, and saved with, the
            // chosen folder (or already rolled back), so only a refresh that threw is rolled back.
            if (!_isProcessingComplete)
            {
                profileViewModel.Profile.SourcePath = originalSourcePath;
                profileViewModel.RefreshSourcePath();
            }
            // Marks processing done so that any queued progress report is ignored.
            _isProcessingComplete = true;
            profileViewModel.RefreshStatus = $"✗ {ex.Message}";
            profileViewModel.IsRefreshSuccess = false;
            StatusMessage = $"{profileViewModel.DisplayName} refresh failed";
            _logger.LogError(ex, "Error refreshing profile {ProfileName} from selected source path", profileViewModel.Profile.Name);
        }
        finally
        {
            // Runs on every path, including after the auto-close and after a failure.
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Writes the status text and success flag, makes the row re-read its source path, then
    /// replaces or clears its candidates using the result.
    /// </summary>
    private static void ApplyRefreshResult(RefreshableProfileViewModel profileViewModel, RefreshResult result)
    {
        profileViewModel.RefreshStatus = result.Success ? "✓ Success" : "✗ " + result.Message;
        profileViewModel.IsRefreshSuccess = result.Success;
        profileViewModel.RefreshSourcePath();

        if (result.SourcePathCandidates.Count > 0)
        {
            profileViewModel.SetSourcePathCandidates(result.SourcePathCandidates);
        }
        else
        {
            profileViewModel.ClearSourcePathCandidates();
        }
    }

    private bool AreAllSelectedProfilesSuccessful()
    {
        var selectedProfiles = ProfilesToRefresh
            .Where(profile => profile.IsSelected)
            .ToList();

        // An empty selection returns false, so nothing closes in that case; rows whose
        // IsRefreshSuccess is still null count as not successful.
        return selectedProfiles.Count > 0 && selectedProfiles.All(profile => profile.IsRefreshSuccess == true);
    }
}
