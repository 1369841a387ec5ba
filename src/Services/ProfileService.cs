/*
 * Keeps an in-memory map of profiles read from per-folder profile.json files under the profiles
 * directory, writes them back, turns a profile's catalogue file into mod options, and decides
 * whether a profile needs setup or can be refreshed. The Profiles map, keyed by profile Name, is
 * the shared state: LoadAvailableProfilesAsync fills it, and GetModOptionsAsync, GetActiveProfiles
 * and GetSortedProfiles only read it, so loading has to run first. A refresh first tries to
 * relocate a missing source folder, then validates that the source holds .fifamod files. It then
 * indexes squad files, generates the catalogue, captures a source signature, stamps the time,
 * ensures the source identity and saves the profile. Multi-profile refresh runs these one profile
 * after another.
 */
using System.Text.Json;
using FCModHub.Models;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services;

public class ProfileService : IProfileService
{
    private readonly ILogger<ProfileService> _logger;
    private readonly IPathService _pathService;
    private readonly ISettingsService _settingsService;
    private readonly IFileSystemService _fileSystemService;
    private readonly ICatalogueService _catalogueService;
    private readonly ISquadFileService _squadFileService;
    private readonly ISourcePathResolutionService _sourcePathResolutionService;
    private readonly IModStorageService _modStorageService;
    private readonly ISourceSignatureService _sourceSignatureService;

    /// <summary>
    /// Uses the default case-sensitive ordinal key comparison, so "Career" and "career" are
    /// separate entries. The map stays empty until LoadAvailableProfilesAsync runs, and that method
    /// rebuilds it from scratch each time.
    /// </summary>
    public Dictionary<string, Profile> Profiles { get; } = [];

    public ProfileService(
        ILogger<ProfileService> logger,
        IPathService pathService,
        ISettingsService settingsService,
        IFileSystemService fileSystemService,
        ICatalogueService catalogueService,
        ISquadFileService squadFileService,
        ISourcePathResolutionService sourcePathResolutionService,
        IModStorageService modStorageService,
        ISourceSignatureService sourceSignatureService
    )
    {
        _logger = logger;
        _pathService = pathService;
        _settingsService = settingsService;
        _fileSystemService = fileSystemService;
        _catalogueService = catalogueService;
        _squadFileService = squadFileService;
        _sourcePathResolutionService = sourcePathResolutionService;
        _modStorageService = modStorageService;
        _sourceSignatureService = sourceSignatureService;
    }

    public async Task LoadAvailableProfilesAsync()
    {
        // Clearing before the directory check means a missing profiles directory leaves an empty
        // map rather than stale profiles from an earlier load.
        Profiles.Clear();
        string profilesDir = _pathService.ProfilesDir;

        if (!Directory.Exists(profilesDir))
        {
            _logger.LogWarning("Profiles directory not found: {ProfilesDir}", profilesDir);
            return;
        }

        // Only the immediate subfolders are scanned, and each is treated as one profile folder.
        // Nested folders are not searched.
        string[] profileSubDirs = Directory.GetDirectories(profilesDir);
        foreach (string dir in profileSubDirs)
        {
            string profileJsonPath = Path.Combine(dir, "profile.json");

            if (File.Exists(profileJsonPath))
            {
                try
                {
                    string jsonContent = await File.ReadAllTextAsync(profileJsonPath);
                    // Default serializer options are used, so JSON property names must match the
                    // Profile property names exactly, including case.
                    Profile? profile = JsonSerializer.Deserialize<Profile>(jsonContent);

                    if (profile != null && !string.IsNullOrWhiteSpace(profile.Name))
                    {
                        string[] imageExtensions = [".png", ".jpg", ".jpeg", ".webp"];
                        // The logo is the first file whose lowercased extension is in the list, so
                        // "LOGO.PNG" matches. EnumerateFiles gives no fixed order, so with two
                        // images in a folder either one may be picked. With none, LogoPath becomes
                        // an empty string, never null.
                        profile.LogoPath =
                            Directory
                                .EnumerateFiles(dir)
                                .FirstOrDefault(f =>
                                    imageExtensions.Contains(
                                        Path.GetExtension(f).ToLowerInvariant()
                                    )
                                ) ?? string.Empty;

                        if (string.IsNullOrEmpty(profile.LogoPath))
                        {
                            _logger.LogWarning(
                                "Profile '{ProfileName}': No logo file (png, jpg, jpeg, webp) found in {ProfileDir}",
                                profile.Name,
                                dir
                            );
                        }

                        // Catalogue is a name relative to the catalogues folder; for example,
                        // "base.json" becomes CataloguesDir/base.json. Path.Combine returns
                        // Catalogue unchanged if it is itself a rooted path. When Catalogue is
                        // empty, CataloguePath keeps its deserialized value.
                        if (!string.IsNullOrEmpty(profile.Catalogue))
                        {
                            profile.CataloguePath = Path.Combine(
                                _pathService.CataloguesDir,
                                profile.Catalogue
                            );
                        }

                        // Recording the source file lets SaveProfileAsync overwrite the same file
                        // later and lets IsProfileConfigurationRequiredAsync re-read it.
                        profile.JsonPath = profileJsonPath;
                        // Indexer assignment means a second folder with the same profile Name
                        // silently replaces the first instead of throwing.
                        Profiles[profile.Name] = profile;
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Could not deserialize profile or profile name is empty in: {ProfileJsonPath}",
                            profileJsonPath
                        );
                    }
                }
                catch (JsonException ex)
                {
                    // Errors are logged per folder and the loop continues, so one broken
                    // profile.json does not stop the others from loading.
                    _logger.LogError(
                        ex,
                        "Error deserializing profile.json at {ProfileJsonPath}",
                        profileJsonPath
                    );
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error loading profile from {ProfileDir}", dir);
                }
            }
            else
            {
                _logger.LogWarning("profile.json not found in {ProfileDir}", dir);
            }
        }
    }

    /// <summary>
    /// Only overwrites an existing profile file and never creates one. A null profile, a blank
    /// name, an unset JsonPath or a missing file each log and return without throwing. Only a
    /// failure during serialization or writing is rethrown after logging.
    /// </summary>
    public async Task SaveProfileAsync(Profile profile)
    {
        if (profile == null || string.IsNullOrWhiteSpace(profile.Name))
        {
            _logger.LogError("Cannot save null profile or profile with empty name.");
            return;
        }

        if (string.IsNullOrWhiteSpace(profile.JsonPath))
        {
            _logger.LogError(
                "Profile.JsonPath is not set for profile {ProfileName}. Cannot save.",
                profile.Name
            );

            return;
        }

        if (!File.Exists(profile.JsonPath))
        {
            _logger.LogError(
                "Profile.JsonPath '{JsonPath}' for profile {ProfileName} does not exist. Cannot save. Profiles should already exist.",
                profile.JsonPath,
                profile.Name
            );

            return;
        }

        try
        {
            // Serializes the whole Profile object as indented JSON, replacing the file's previous
            // content entirely.
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(profile, options);
            await File.WriteAllTextAsync(profile.JsonPath, json);
            _logger.LogInformation("Profile {ProfileName} saved successfully.", profile.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving profile {ProfileName}", profile.Name);
            throw;
        }
    }

    /// <summary>
    /// profileId is looked up as a Profiles key, which is the profile Name. A missing profile, a
    /// missing catalogue file or a read or parse failure each yield an empty list; these are logged
    /// and never thrown.
    /// </summary>
    public async Task<IEnumerable<ModOption>> GetModOptionsAsync(string profileId)
    {
        var options = new List<ModOption>();

        if (!Profiles.TryGetValue(profileId, out Profile? profile) || profile == null)
        {
            _logger.LogWarning("Profile with ID {ProfileId} not found.", profileId);
            return options;
        }

        if (
            string.IsNullOrEmpty(profile.CataloguePath)
            || !File.Exists(profile.CataloguePath)
        )
        {
            _logger.LogWarning(
                "Profile {ProfileName} has no valid catalogue path or catalogue file does not exist.",
                profile.Name
            );
            return options;
        }

        try
        {
            string json = await File.ReadAllTextAsync(profile.CataloguePath);
            List<ModOption>? catalogueContent = JsonSerializer.Deserialize<List<ModOption>>(json);
            if (catalogueContent != null)
            {
                foreach (ModOption option in catalogueContent)
                {
                    // A blank Modder is filled from the profile's Creator. This changes only the
                    // in-memory options; the catalogue file on disk is untouched.
                    if (
                        string.IsNullOrWhiteSpace(option.Modder)
                        && !string.IsNullOrWhiteSpace(profile.Creator)
                    )
                    {
                        option.Modder = profile.Creator;
                    }
                }

                _logger.LogDebug(
                    "Loaded {OptionCount} options from catalogue {CataloguePath}",
                    catalogueContent.Count,
                    profile.CataloguePath
                );

                options.AddRange(catalogueContent);
            }
        }
        catch (JsonException ex)
        {
            _logger.LogError(
                ex,
                "Error deserializing catalogue file {CatalogueFile} for profile {ProfileName} into ModOption list",
                profile.CataloguePath,
                profile.Name
            );
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error reading catalogue file {CatalogueFile} for profile {ProfileName}",
                profile.CataloguePath,
                profile.Name
            );
        }

        // DistinctBy keeps the first entry for each Name in file order, then the result is sorted
        // by Name. For example, catalogue entries B(1), A, B(2) become A, B(1). The early returns
        // above skip this step, but they only ever return an empty list.
        return options.DistinctBy(o => o.Name).OrderBy(o => o.Name).ToList();
    }

    /// <summary>
    /// Re-reads the profile file from disk instead of trusting the passed object, so edits saved
    /// elsewhere are seen. A blank name returns false at once. Every other failure or missing piece
    /// returns true, including any exception.
    /// </summary>
    public async Task<bool> IsProfileConfigurationRequiredAsync(Profile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            return false;
        }

        string profileJsonPath = profile.JsonPath;

        // Without a recorded JsonPath, the location is rebuilt as ProfilesDir/<sanitized
        // name>/profile.json, which only matches folders named that way.
        if (string.IsNullOrWhiteSpace(profileJsonPath))
        {
            string sanitizedProfileName = _fileSystemService.SanitizeFolderName(profile.Name);

            string profileDir = Path.Combine(
                _pathService.ProfilesDir,
                sanitizedProfileName
            );

            profileJsonPath = Path.Combine(profileDir, "profile.json");
        }

        if (!await _fileSystemService.FileExistsAsync(profileJsonPath))
        {
            _logger.LogWarning(
                "Profile '{ProfileName}' JSON file not found at {Path}. Assuming needs configuration.",
                profile.Name,
                profileJsonPath
            );

            return true;
        }

        try
        {
            string jsonContent = await _fileSystemService.ReadTextAsync(profileJsonPath);
            Profile? currentProfileData = JsonSerializer.Deserialize<Profile>(jsonContent);

            if (currentProfileData == null)
            {
                _logger.LogWarning(
                    "Could not deserialize live profile data for '{ProfileName}' from {Path}. Assuming needs configuration.",
                    profile.Name,
                    profileJsonPath
                );

                return true;
            }

            // The in-memory CataloguePath is copied onto the disk copy so that content-root
            // resolution and the catalogue lookup use the same catalogue location that loading
            // derived.
            currentProfileData.CataloguePath = profile.CataloguePath;
            ModContentRoot? contentRoot = _modStorageService.ResolveContentRoot(currentProfileData);

            // No content root means neither a source path nor a staged path could be resolved for
            // the profile.
            if (contentRoot == null)
            {
                _logger.LogInformation(
                    "Profile '{ProfileName}' needs configuration (no source path or staged path is set).",
                    profile.Name
                );

                return true;
            }

            if (!contentRoot.Exists)
            {
                _logger.LogInformation(
                    "Profile '{ProfileName}' needs configuration (content root {DirectoryPath} does not exist).",
                    profile.Name,
                    _pathService.GetRelativePathForLogging(contentRoot.Path)
                );

                return true;
            }

            // A non-empty catalogue index is enough to count as configured; the file scan below
            // runs only when the index is empty.
            var catalogueEntries = await _catalogueService.GetIndexAsync(currentProfileData);

            if (catalogueEntries.Count > 0)
            {
                return false;
            }

            HashSet<string> allowedExtensions = new HashSet<string>
            {
                ".fifamod",
            };

            // Lists every file under the content root recursively, then matches extensions after
            // lowercasing, so "Kits.FIFAMOD" counts. On large trees this is the costly step of the
            // check.
            bool hasAnyAllowedFile = (await _fileSystemService.GetFilesAsync(
                    contentRoot.Path,
                    "*.*",
                    SearchOption.AllDirectories
                ))
                .Any(f => allowedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));

            if (!hasAnyAllowedFile)
            {
                _logger.LogInformation(
                    "Profile '{ProfileName}' needs configuration (path '{FullPath}' exists but contains no files with extensions: {Extensions}).",
                    profile.Name,
                    _pathService.GetRelativePathForLogging(contentRoot.Path),
                    string.Join(", ", allowedExtensions)
                );

                return true;
            }

            return false;
        }
        catch (JsonException ex)
        {
            _logger.LogError(
                ex,
                "Error deserializing profile JSON for '{ProfileName}' at {Path} during configuration check. Assuming needs configuration.",
                profile.Name,
                profileJsonPath
            );

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Unexpected error checking profile configuration for '{ProfileName}' at {Path}. Assuming needs configuration.",
                profile.Name,
                profileJsonPath
            );

            return true;
        }
    }

    /// <summary>
    /// Only confirms that the saved SourcePath is non-blank and still exists on disk. It returns
    /// true and logs, but changes nothing on the profile.
    /// </summary>
    public bool TryAutoAssignProfileOptionsFromSource(Profile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.SourcePath) || !Directory.Exists(profile.SourcePath))
        {
            return false;
        }

        _logger.LogInformation(
            "Profile '{ProfileName}' keeps its saved source folder {SourcePath}.",
            profile.Name,
            _pathService.GetRelativePathForLogging(profile.SourcePath)
        );

        return true;
    }

    /// <summary>
    /// Results follow the order of SelectedProfileNames in settings. Names not found in Profiles
    /// are skipped with a warning, and a name listed twice in settings yields the same profile
    /// twice.
    /// </summary>
    public IEnumerable<Profile> GetActiveProfiles()
    {
        var activeProfiles = new List<Profile>();
        
        var savedNames = _settingsService.Settings.SelectedProfileNames;

        if (savedNames != null)
        {
            foreach (string name in savedNames)
            {
                if (Profiles.TryGetValue(name, out Profile? profile))
                {
                    activeProfiles.Add(profile);
                    continue;
                }
                
                _logger.LogWarning(
                    "Saved active profile '{ProfileName}' not found in available profiles.",
                    name
                );
            }
        }
        else
        {
            _logger.LogInformation("No selected profile names found in settings. Returning empty list of active profiles.");
        }
        
        return activeProfiles;
    }

    /// <summary>
    /// Lower SortPriority comes first; ties are ordered by DisplayName ignoring case. The query is
    /// deferred, so it reads Profiles when the caller enumerates it, not when this method returns.
    /// </summary>
    public IEnumerable<Profile> GetSortedProfiles()
    {
        return Profiles
            .Values.OrderBy(p => p.SortPriority)
            .ThenBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks run in order: blank path, path gone, no .fifamod file anywhere below it. Each failure
    /// marks the profile as needing reconfiguration, and the first failing check supplies the
    /// Reason.
    /// </summary>
    public async Task<ValidationResult> ValidateForRefreshAsync(Profile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.SourcePath))
        {
            return new ValidationResult
            {
                CanRefresh = false,
                Reason = "Profile has no saved source path",
                RequiresReconfiguration = true
            };
        }

        if (!Directory.Exists(profile.SourcePath))
        {
            return new ValidationResult
            {
                CanRefresh = false,
                Reason = "Saved source path no longer exists",
                RequiresReconfiguration = true
            };
        }

        // Extensions are compared after lowercasing, so the set holds only the lowercase form.
        HashSet<string> allowedExtensions = new()
        {
            ".fifamod"
        };

        var filesInSource = await _fileSystemService.GetFilesAsync(
            profile.SourcePath,
            "*.*",
            SearchOption.AllDirectories
        );

        bool hasRelevantFiles = filesInSource.Any(f =>
            allowedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())
        );

        if (!hasRelevantFiles)
        {
            return new ValidationResult
            {
                CanRefresh = false,
                Reason = "Source path contains no .fifamod files",
                RequiresReconfiguration = true
            };
        }

        return new ValidationResult { CanRefresh = true, Reason = string.Empty };
    }

    /// <summary>
    /// ResolveMissingSourcePathIfPossibleAsync may rewrite profile.SourcePath before validation, so
    /// validation and every later step use the relocated folder. Any exception is caught and
    /// returned as a failed result, and that includes cancellation and a rethrown save error.
    /// </summary>
    public async Task<RefreshResult> RefreshProfileAsync(
        Profile profile,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            SourcePathResolutionResult? sourcePathResolution =
                await ResolveMissingSourcePathIfPossibleAsync(
                    profile,
                    progress,
                    cancellationToken
                );

            ValidationResult validation = await ValidateForRefreshAsync(profile);
            if (!validation.CanRefresh)
            {
                // Candidates only come from a confirmation-required resolution, at most three.
                // When there are any, the message asks the user to pick one instead of showing the
                // validation reason.
                IReadOnlyList<SourcePathCandidate> candidates =
                    GetSourcePathCandidatesForRefreshResult(sourcePathResolution);

                return new RefreshResult
                {
                    Profile = profile,
                    Success = false,
                    Message = candidates.Count > 0
                        ? "Saved source path no longer exists. Choose a matching folder below."
                        : validation.Reason,
                    SourcePathCandidates = candidates
                };
            }

            progress?.Report($"Validating source path for {profile.DisplayName}...");
            string sourcePath = profile.SourcePath;
            // Wraps the caller's progress so squad-indexing messages reach it. Progress<T> posts
            // its callback through the synchronization context captured at construction, so these
            // messages may arrive after the call that raised them has returned.
            var innerProgress = new Progress<string>(msg => progress?.Report(msg));

            progress?.Report($"Indexing squad files for {profile.DisplayName}...");
            // The indexed squad files are stored on the profile before catalogue generation, which
            // receives the whole updated profile.
            profile.SquadFiles = await _squadFileService.IndexSquadFilesAsync(
                sourcePath,
                innerProgress
            );
            
            progress?.Report($"Generating catalogue for {profile.DisplayName}...");

            int itemCount = await _catalogueService.GenerateCatalogueAsync(
                profile,
                cancellationToken
            );

            progress?.Report($"Recording source signature for {profile.DisplayName}...");
            await _sourceSignatureService.CaptureAsync(profile, cancellationToken);

            // Set before the identity step and the save so that the timestamp, in UTC, is written
            // to profile.json along with any relocated SourcePath.
            profile.LastRefreshed = DateTime.UtcNow;
            
            await _sourcePathResolutionService.EnsureSourceIdentityAsync(
                profile,
                cancellationToken
            );
            
            // SaveProfileAsync logs and returns without writing when JsonPath is unset or its file
            // is gone. In that case this method still reports success even though nothing was
            // persisted.
            await SaveProfileAsync(profile);

            _logger.LogInformation(
                "Refreshed profile {ProfileName} with {ItemCount} catalogue item(s).",
                profile.Name,
                itemCount
            );

            progress?.Report($"✓ {profile.DisplayName} refreshed successfully");

            return new RefreshResult
            {
                Profile = profile,
                Success = true,
                Message = "Refreshed successfully"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing profile {ProfileName}", profile.Name);

            return new RefreshResult
            {
                Profile = profile,
                Success = false,
                Message = ex.Message,
                Error = ex
            };
        }
    }

    /// <summary>
    /// Refreshes profiles one at a time in the given order. Cancellation is checked only between
    /// profiles, so the profile in progress finishes or fails through its own token use. Results
    /// are returned only for the profiles that were attempted.
    /// </summary>
    public async Task<IEnumerable<RefreshResult>> RefreshMultipleProfilesAsync(
        IEnumerable<Profile> profiles,
        IProgress<RefreshProgress>? progress = null,
        CancellationToken cancellationToken = default
    )
    {
        List<RefreshResult> results = new();
        // The input is materialized once so the total count and the loop see the same profiles
        // even if the source is a lazy query.
        var profilesList = profiles.ToList();
        int totalCount = profilesList.Count;
        int completedCount = 0;

        foreach (Profile profile in profilesList)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            // Each string message is wrapped with the current profile and counts; for example,
            // while the first of three runs, CompletedCount is 0 and TotalCount is 3. The lambda
            // captures completedCount itself, not a copy, so a report carries the value at the
            // time its handler runs.
            var profileProgress = new Progress<string>(msg =>
                progress?.Report(
                    new RefreshProgress
                    {
                        CurrentProfile = profile,
                        CompletedCount = completedCount,
                        TotalCount = totalCount,
                        StatusMessage = msg
                    }
                )
            );

            RefreshResult result = await RefreshProfileAsync(
                profile,
                profileProgress,
                cancellationToken
            );

            results.Add(result);
            completedCount++;
        }

        return results;
    }
    
    /// <summary>
    /// Returns null when there is no saved path or the saved path still exists, so there is nothing
    /// to resolve. Otherwise it asks the resolution service. An auto-resolved path is applied only
    /// when the setting allows it; if not, the result is turned into a confirmation-required one.
    /// Other outcomes are logged and returned unchanged.
    /// </summary>
    private async Task<SourcePathResolutionResult?> ResolveMissingSourcePathIfPossibleAsync(
        Profile profile,
        IProgress<string>? progress,
        CancellationToken cancellationToken
    )
    {
        if (string.IsNullOrWhiteSpace(profile.SourcePath) || Directory.Exists(profile.SourcePath))
        {
            return null;
        }

        string originalSourcePath = profile.SourcePath;
        progress?.Report($"Locating renamed source folder for {profile.DisplayName}...");

        SourcePathResolutionResult resolution =
            await _sourcePathResolutionService.ResolveAsync(profile, cancellationToken);

        if (
            resolution.Status == SourcePathResolutionStatus.AutoResolved
            && !string.IsNullOrWhiteSpace(resolution.ResolvedPath)
        )
        {
            // With auto-resolve off, the profile is left untouched and the found path is offered
            // as a candidate through RequireSourcePathConfirmation.
            if (!_settingsService.Settings.AutoResolveRenamedSourceFolders)
            {
                _logger.LogInformation(
                    "Auto-resolve for renamed source folders is disabled for {ProfileName}; presenting {CandidateCount} candidate(s) for selection. Top candidate: {Candidate}",
                    profile.Name,
                    resolution.Candidates.Count,
                    _pathService.GetRelativePathForLogging(resolution.ResolvedPath)
                );
                return RequireSourcePathConfirmation(
                    resolution,
                    "Auto-resolve is disabled; source folder selection is required."
                );
            }

            // The change is in memory only. It reaches profile.json only if the rest of
            // RefreshProfileAsync gets as far as SaveProfileAsync.
            profile.SourcePath = resolution.ResolvedPath;

            _logger.LogInformation(
                "Auto-resolved renamed source folder for {ProfileName}: {OldSourcePath} -> {NewSourcePath}. Confidence: {Confidence:0.00}. Reason: {Reason}. Evidence: {Evidence}",
                profile.Name,
                _pathService.GetRelativePathForLogging(originalSourcePath),
                _pathService.GetRelativePathForLogging(resolution.ResolvedPath),
                resolution.Confidence,
                resolution.Reason,
                resolution.Candidates.FirstOrDefault()?.Evidence ?? string.Empty
            );

            progress?.Report($"Source folder renamed; updated saved path for {profile.DisplayName}.");
            return resolution;
        }

        if (resolution.Status == SourcePathResolutionStatus.CandidateConfirmationRequired)
        {
            _logger.LogWarning(
                "Could not auto-resolve missing source folder for {ProfileName}; {CandidateCount} candidate(s) require confirmation. Top candidates: {Candidates}",
                profile.Name,
                resolution.Candidates.Count,
                FormatSourcePathCandidates(resolution.Candidates)
            );
        }
        else
        {
            _logger.LogDebug(
                "Could not auto-resolve missing source folder for {ProfileName}. Reason: {Reason}",
                profile.Name,
                resolution.Reason
            );
        }
        
        return resolution;
    }

    /// <summary>
    /// Keeps the resolver's candidates when there are any. Otherwise it builds one SiblingSearch
    /// candidate from the resolved path, with the given reason and zeroed remaining fields, or an
    /// empty list when there is no path. ResolvedPath is null in the result, so no caller can apply
    /// it without a choice.
    /// </summary>
    private static SourcePathResolutionResult RequireSourcePathConfirmation(
        SourcePathResolutionResult resolution,
        string reason
    )
    {
        IReadOnlyList<SourcePathCandidate> candidates = resolution.Candidates.Count > 0
            ? resolution.Candidates
            : string.IsNullOrWhiteSpace(resolution.ResolvedPath)
                ? []
                : [
                    new SourcePathCandidate(
                        resolution.ResolvedPath,
                        resolution.Confidence,
                        SourcePathResolutionMethod.SiblingSearch,
                        reason,
                        0,
                        0,
                        0,
                        0,
                        0,
                        null)
                ];

        return new SourcePathResolutionResult(
            SourcePathResolutionStatus.CandidateConfirmationRequired,
            null,
            resolution.Confidence,
            candidates,
            reason);
    }

    /// <summary>
    /// A null resolution or any status other than CandidateConfirmationRequired gives an empty
    /// list, because the null-conditional comparison is then true. Otherwise the first three
    /// candidates are kept, in the resolver's order.
    /// </summary>
    private static IReadOnlyList<SourcePathCandidate> GetSourcePathCandidatesForRefreshResult(
        SourcePathResolutionResult? resolution
    )
    {
        return resolution?.Status != SourcePathResolutionStatus.CandidateConfirmationRequired
            ? Array.Empty<SourcePathCandidate>()
            : resolution.Candidates.Take(3).ToList();
    }

    /// <summary>
    /// Produces one log-friendly entry per candidate, joined with "; ". Each entry shows the
    /// relative path, the method, the confidence to two decimals, and the evidence.
    /// </summary>
    private string FormatSourcePathCandidates(IReadOnlyList<SourcePathCandidate> candidates)
    {
        return string.Join(
            "; ",
            candidates.Select(candidate =>
                $"{_pathService.GetRelativePathForLogging(candidate.Path)} ({candidate.Method}, {candidate.Confidence:0.00}: {candidate.Evidence})")
        );
    }
}
