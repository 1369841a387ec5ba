/*
 * Controls FMM from outside the program: it stops the running FMM process, places mod files in
 * FMM's mod library, rewrites profile data in the FMM JSON file beside the executable, and starts
 * FMM again. The three public operations follow one sequence. They check the paths and the
 * profile, kill FMM and pause two seconds, change the files, then edit the JSON, so the JSON is
 * rewritten only after the FMM processes found by name have been killed. All JSON edits work on
 * JsonNode trees keyed by the FmmKey of the single game definition the instance holds. Each
 * rewrite keeps the file's original UTF-8 byte order mark setting. Failures come back as a false
 * result plus a text message on the progress reporter, and each public method catches exceptions
 * instead of letting them escape.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading; 
using System.Threading.Tasks;

namespace FCModHub.Services
{
/// <summary>
/// Implements IFmmService over the file system and the process list. Its fields are all readonly,
/// so separate calls interact only through the FMM JSON file, the library folder and the FMM
/// process.
/// </summary>
public class FmmService : IFmmService
{
    private readonly ILogger<FmmService> _logger;
    private readonly IModMaterializer _modMaterializer;
    private readonly IFmmModLibraryService _modLibraryService;
    /// <summary>
    /// The game whose profiles this instance reads and writes. Its FmmKey selects the entry under
    /// Profiles and LastUsedProfileName in the JSON; gameKey arguments are only checked against it.
    /// </summary>
    private readonly GameDefinition _game;
    public FmmService(
        ILogger<FmmService> logger,
        IModMaterializer modMaterializer,
        IFmmModLibraryService modLibraryService,
        GameDefinition? game = null)
    {
        // Without an explicit game definition the registry default is used, so one instance always
        // serves a single game.
        _game = game ?? GameRegistry.Default;
        _logger = logger;
        _modMaterializer = modMaterializer;
        _modLibraryService = modLibraryService;
    }
    /// <summary>
    /// Returns true once the JSON is updated, even if the final launch of FMM fails; every earlier
    /// failure or cancellation returns false. Separator entries carry no file and go straight into
    /// the JSON list. Every other entry is first copied into the mod library under FileNameInFmm,
    /// so the JSON is only edited after all files were prepared.
    /// </summary>
    public async Task<bool> ApplyModsAsync(
        string fmmExecutablePath,
        IEnumerable<ModToApplyInfo> modsToApply,
        string targetProfileName,
        string gameKey,
        IProgress<string> progressReporter,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("FMM mod application started. FMM exe: {FmmPath}, target profile: {ProfileName}, game: {GameKey}",
            fmmExecutablePath, targetProfileName, gameKey);
        try
        {
            // gameKey is only checked against the held game. From here on, JSON lookups use
            // _game.FmmKey (resolvedGameKey), not the argument.
            if (!ValidateGameKey(gameKey, progressReporter)) return false;

            // Path.GetDirectoryName gives null for a root or null path and an empty string for a
            // bare file name, so an executable path without folders stops here.
            string? fmmBaseDir = Path.GetDirectoryName(fmmExecutablePath);
            if (string.IsNullOrEmpty(fmmBaseDir))
            {
                _logger.LogError("Could not determine FMM base directory from path: {FmmPath}", fmmExecutablePath);
                progressReporter.Report("Error: Invalid FMM executable path");
                return false;
            }
            string resolvedGameKey = _game.FmmKey;
            // The JSON file is expected next to the executable; if it is absent the run stops with
            // the message below instead of creating one.
            string fmmJsonPath = Path.Combine(fmmBaseDir, "FIFA Mod Manager.json");
            progressReporter.Report("Checking FMM paths...");
            if (!File.Exists(fmmExecutablePath))
            {
                _logger.LogError("FMM executable not found: {FmmPath}", fmmExecutablePath);
                progressReporter.Report("Error: FMM executable not found");
                return false;
            }
            if (!File.Exists(fmmJsonPath))
            {
                _logger.LogWarning("FMM JSON file not found: {JsonPath}", fmmJsonPath);
                progressReporter.Report("FIFA Mod Manager.json not found. Please start FMM once to create it.");
                return false;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Operation cancelled before closing FMM");
                return false;
            }
            // The JSON is read while FMM is still open, so an unknown profile name ends the run
            // without killing a running FMM.
            if (!await ValidateProfileAsync(fmmJsonPath, targetProfileName, progressReporter))
                return false;
            var modsToApplyList = modsToApply.ToList();
            // Every non-separator name must be a bare file name (see IsLibraryFileName), because
            // it is combined with the library folder below. One bad name rejects the whole batch
            // before anything is copied.
            if (modsToApplyList.Any(mod => !mod.IsSeparator && !IsLibraryFileName(mod.FileNameInFmm)))
            {
                progressReporter.Report("A mod has an invalid FMM filename. Mods must use a filename without folders.");
                return false;
            }

            // Library resolution runs here while FMM is still open, so any exception it raises
            // ends the run through the outer catch before a process is killed. The path is
            // resolved again after closing, and that second result is the one used.
            await _modLibraryService.ResolveAsync(fmmExecutablePath, cancellationToken);

            progressReporter.Report("Closing FIFA Mod Manager...");
            await CloseFmmProcessesAsync(fmmExecutablePath);
            // Pause after the kill. If the token is cancelled, Task.Delay throws
            // OperationCanceledException, which the outer catch reports as an error and turns into
            // false.
            await Task.Delay(2000, cancellationToken);
            if (cancellationToken.IsCancellationRequested) return false;
            string fmmModsDir = await _modLibraryService.ResolveAsync(fmmExecutablePath, cancellationToken);
            progressReporter.Report($"Using FMM mod library: {fmmModsDir}");
            // Counts only real files. For example, three mods and one separator give "Preparing 3
            // mod file(s)".
            int modFilesToPrepare = modsToApplyList.Count(mod => !mod.IsSeparator);
            progressReporter.Report(modFilesToPrepare > 0
                ? $"Preparing {modFilesToPrepare} mod file(s) for FMM..."
                : "No mod files need preparing");
            // Keeps the caller's order, separators included, and UpdateFmmJsonAsync writes the
            // entries in that order.
            var jsonEntriesToApply = new List<ModToApplyInfo>();
            var materializationSummary = new MaterializationSummary();
            foreach (var mod in modsToApplyList)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogInformation("Operation cancelled during mod materialization");
                    return false;
                }
                if (mod.IsSeparator)
                {
                    jsonEntriesToApply.Add(mod);
                    continue;
                }
                var destinationPath = Path.Combine(fmmModsDir, mod.FileNameInFmm);
                // Created inside the loop just before the first copy, so with no real mods the
                // folder is not created here.
                Directory.CreateDirectory(fmmModsDir);
                progressReporter.Report($"Preparing {mod.FileNameInFmm}...");

                // A failed result stops the whole run at that mod. Files already placed for
                // earlier mods stay in the library, and the JSON is left unchanged.
                var result = await _modMaterializer.MaterializeAsync(
                    mod.SourcePath, destinationPath, cancellationToken);
                materializationSummary.Add(result);
                if (!result.Succeeded)
                {
                    _logger.LogError(result.Error,
                        "Failed to materialize mod '{FileName}' from '{Source}' to '{Dest}' ({Reason})",
                        mod.FileNameInFmm, mod.SourcePath, destinationPath, result.Reason);
                    progressReporter.Report($"Error preparing {mod.FileNameInFmm}: {result.Error?.Message ?? result.Reason}");
                    return false;
                }
                _logger.LogInformation("{Strategy} {FileName} -> {Destination}",
                    result.Strategy, mod.FileNameInFmm, destinationPath);
                jsonEntriesToApply.Add(mod);
                // Short pause between files. It also throws on cancellation, which the outer catch
                // turns into false.
                await Task.Delay(30, cancellationToken);
            }
            // An empty summary is neither logged nor reported.
            var summaryMessage = materializationSummary.BuildMessage();
            if (!string.IsNullOrEmpty(summaryMessage))
            {
                _logger.LogInformation("Mod materialization: {Summary}", summaryMessage);
                progressReporter.Report(summaryMessage);
            }
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Operation cancelled before JSON update");
                return false;
            }
            // With nothing to write, the JSON is left as it is and FMM is still relaunched.
            if (jsonEntriesToApply.Count > 0)
            {
                progressReporter.Report("Updating FMM data...");
                if (!await UpdateFmmJsonAsync(fmmJsonPath, jsonEntriesToApply, targetProfileName, resolvedGameKey, progressReporter))
                    return false;
            }
            else
            {
                progressReporter.Report("No available mods found");
            }
            if (cancellationToken.IsCancellationRequested)
            {
                 _logger.LogInformation("Operation cancelled before launching FMM");
                return false;
            }
            progressReporter.Report("Launching FIFA Mod Manager...");
            // A launch failure only produces a warning; the method still returns true because the
            // files and JSON are already in place.
            if (!LaunchFmm(fmmExecutablePath))
            {
                _logger.LogWarning("Failed to launch FMM at '{FmmPath}'. It might need to be opened manually", fmmExecutablePath);
                progressReporter.Report("Failed to auto-launch FMM. Please open it manually.");
            }
            else
            {
                progressReporter.Report("FIFA Mod Manager launched successfully");
            }
            progressReporter.Report("FMM mod application complete");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error in FMM mod application");
            progressReporter.Report($"Error applying mods: {ex.Message}");
            return false;
        }
    }
    /// <summary>
    /// Empties the AppliedMods list of one profile, the one chosen by ClearFmmJsonAsync (the
    /// last-used profile, otherwise the first), optionally after deleting every top-level .fifamod
    /// file in the library. With launchFmmAfterClear false, FMM stays closed, so a caller can clear
    /// and then apply without FMM starting in between.
    /// </summary>
    public async Task<bool> ClearModsAsync(string fmmExecutablePath, bool deleteModFiles, IProgress<string> progressReporter, CancellationToken cancellationToken, bool launchFmmAfterClear = true)
    {
        try
        {
            string? fmmBaseDir = Path.GetDirectoryName(fmmExecutablePath);
            if (string.IsNullOrEmpty(fmmBaseDir))
            {
                _logger.LogError("Could not determine FMM base directory from path: {FmmPath}", fmmExecutablePath);
                progressReporter.Report("Error: Invalid FMM executable path");
                return false;
            }

            string fmmJsonPath = Path.Combine(fmmBaseDir, "FIFA Mod Manager.json");
            progressReporter.Report("Checking FMM paths...");
            if (!File.Exists(fmmExecutablePath))
            {
                _logger.LogError("FMM executable not found: {FmmPath}", fmmExecutablePath);
                progressReporter.Report("Error: FMM executable not found");
                return false;
            }
            if (!File.Exists(fmmJsonPath))
            {
                _logger.LogWarning("FMM JSON file not found: {JsonPath}", fmmJsonPath);
                progressReporter.Report("FIFA Mod Manager.json not found. Please ensure FIFA Mod Manager is set up correctly.");
                return false;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Operation cancelled before closing FMM");
                return false;
            }

            // With a null name this only requires that at least one profile of the game has a
            // non-blank Name; no particular profile is checked.
            if (!await ValidateProfileAsync(fmmJsonPath, null, progressReporter)) return false;

            // The library is resolved before the kill only when files will be deleted, and it is
            // resolved again after closing for the actual deletion.
            if (deleteModFiles)
                await _modLibraryService.ResolveAsync(fmmExecutablePath, cancellationToken);

            progressReporter.Report("Cleaning Mod(s) from FIFA Mod Manager...");
            await CloseFmmProcessesAsync(fmmExecutablePath);
            await Task.Delay(2000, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Operation cancelled before deleting mod files");
                return false;
            }

            if (deleteModFiles)
            {
                string fmmModsDir = await _modLibraryService.ResolveAsync(fmmExecutablePath, cancellationToken);
                progressReporter.Report($"Deleting .fifamod files from {fmmModsDir}...");
                int deletedCount = 0;
                try
                {
                    // A missing library folder counts as nothing to delete, not as an error. Only
                    // files directly in the folder match; subfolders are left alone.
                    var filesToDelete = Directory.Exists(fmmModsDir)
                        ? Directory.GetFiles(fmmModsDir, "*.fifamod", SearchOption.TopDirectoryOnly)
                        : Array.Empty<string>();

                    foreach (var filePath in filesToDelete)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            _logger.LogInformation("Operation cancelled during .fifamod deletion");
                            return false;
                        }

                        string fileName = Path.GetFileName(filePath);
                        progressReporter.Report($"Clearing {fileName}...");
                        // A file that cannot be deleted is logged and skipped, without stopping
                        // the loop or counting toward deletedCount. A cancellation thrown by
                        // Task.Run or Task.Delay is also caught here, and the next cancellation
                        // check then returns false. If Task.Delay is what throws, the file was
                        // already deleted and counted.
                        try
                        {
                            await Task.Run(() => File.Delete(filePath), cancellationToken);
                            deletedCount++;
                            await Task.Delay(25, cancellationToken);
                        }
                        catch (Exception exDelete)
                        {
                            _logger.LogWarning(exDelete, "Failed to delete file: {FilePath}", filePath);
                        }
                    }
                }
                catch (Exception exDir)
                {
                     _logger.LogError(exDir, "Error deleting .fifamod files from: {ModsDir}", fmmModsDir);
                     progressReporter.Report($"Error deleting .fifamod files: {exDir.Message}");
                     return false;
                }
                progressReporter.Report($"{deletedCount} .fifamod file(s) cleared.");
            }
            else
            {
                progressReporter.Report("Skipping clearing of .fifamod files based on settings.");
            }
            
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Operation cancelled before JSON update");
                return false;
            }
            progressReporter.Report("Updating FMM data (clearing AppliedMods)...");
            // The JSON is cleared even when file deletion was skipped, so the profile's list no
            // longer names the mods.
            if (!await ClearFmmJsonAsync(fmmJsonPath, progressReporter)) return false;
            if (launchFmmAfterClear)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogInformation("Operation cancelled before launching FMM");
                    return false;
                }
                progressReporter.Report("Booting FIFA Mod Manager...");
                if (!LaunchFmm(fmmExecutablePath))
                {
                    _logger.LogWarning("Failed to launch FMM at '{FmmPath}'. It might need to be opened manually", fmmExecutablePath);
                    progressReporter.Report("Failed to auto-launch FMM. Please open it manually.");
                }
                else
                {
                    progressReporter.Report("FIFA Mod Manager launched.");
                }
            }
            else
            {
                progressReporter.Report("FMM mods cleared. Launch will happen after Apply Mods.");
            }

            progressReporter.Report("Process complete. Mods cleared from FMM.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error in FMM mod clearing");
            progressReporter.Report($"Error clearing mods: {ex.Message}");
            return false;
        }
    }
    /// <summary>
    /// Empties AppliedMods of the named profile only; no mod file is deleted and FMM is not
    /// relaunched. The result is that of ClearFmmJsonForProfileAsync, which fails when the profile
    /// is missing.
    /// </summary>
    public async Task<bool> ClearAppliedModsForProfileAsync(
        string fmmExecutablePath,
        string targetProfileName,
        string gameKey,
        IProgress<string> progressReporter,
        CancellationToken cancellationToken)
    {
        try
        {
            if (!ValidateGameKey(gameKey, progressReporter)) return false;

            string? fmmBaseDir = Path.GetDirectoryName(fmmExecutablePath);
            if (string.IsNullOrEmpty(fmmBaseDir))
            {
                _logger.LogError("Could not determine FMM base directory from path: {FmmPath}", fmmExecutablePath);
                progressReporter.Report("Error: Invalid FMM executable path");
                return false;
            }
            // A null name is rejected before ValidateProfileAsync, which would otherwise accept
            // any profile for a null name.
            if (string.IsNullOrWhiteSpace(targetProfileName))
            {
                _logger.LogError("No target FMM profile was provided for targeted clear");
                progressReporter.Report("Error: No FMM profile selected");
                return false;
            }

            string resolvedGameKey = _game.FmmKey;
            string fmmJsonPath = Path.Combine(fmmBaseDir, "FIFA Mod Manager.json");
            progressReporter.Report("Checking FMM paths...");
            if (!File.Exists(fmmExecutablePath))
            {
                _logger.LogError("FMM executable not found: {FmmPath}", fmmExecutablePath);
                progressReporter.Report("Error: FMM executable not found");
                return false;
            }
            if (!File.Exists(fmmJsonPath))
            {
                _logger.LogWarning("FMM JSON file not found: {JsonPath}", fmmJsonPath);
                progressReporter.Report("FIFA Mod Manager.json not found. Please start FMM once to create it.");
                return false;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Operation cancelled before closing FMM");
                return false;
            }
            if (!await ValidateProfileAsync(fmmJsonPath, targetProfileName, progressReporter))
                return false;
            progressReporter.Report($"Clearing {targetProfileName} in FMM...");
            await CloseFmmProcessesAsync(fmmExecutablePath);
            await Task.Delay(2000, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Operation cancelled before targeted JSON clear");
                return false;
            }
            return await ClearFmmJsonForProfileAsync(fmmJsonPath, targetProfileName, resolvedGameKey, progressReporter);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error in targeted FMM profile clear");
            progressReporter.Report($"Error clearing FMM profile: {ex.Message}");
            return false;
        }
    }
    /// <summary>
    /// Accepts only a single file name that can sit directly in the library folder. For example,
    /// "pack.fifamod" passes. "sub/pack.fifamod" fails, because Path.GetFileName strips the folder
    /// and "/" is also an invalid file-name character. "pack. " fails the trailing space and dot
    /// check. ".", "..", empty and whitespace-only names fail at the start.
    /// </summary>
    private static bool IsLibraryFileName(string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && name != "."
        && name != ".."
        && name.TrimEnd(' ', '.') == name
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && name == Path.GetFileName(name);

    /// <summary>
    /// Compares the caller's key with the held game through Matches. On a mismatch it reports the
    /// active game's display name and returns false.
    /// </summary>
    private bool ValidateGameKey(string? gameKey, IProgress<string> progress)
    {
        if (_game.Matches(gameKey))
            return true;
        progress.Report($"The selected profile belongs to another game. The active workspace is {_game.DisplayName}.");
        return false;
    }

    /// <summary>
    /// Returns true when the game's profile array has at least one entry with a non-blank Name that
    /// also equals profileName exactly (ordinal, case-sensitive), unless profileName is null. A
    /// missing Profiles node, a missing game entry or a document that is JSON null all yield false.
    /// Malformed JSON or a Name that is not a string throws, and the public callers' catch blocks
    /// handle that.
    /// </summary>
    private async Task<bool> ValidateProfileAsync(string jsonPath, string? profileName, IProgress<string> progress)
    {
        var profiles = JsonNode.Parse(await File.ReadAllTextAsync(jsonPath))?["Profiles"]?[_game.FmmKey]?.AsArray();
        if (profiles?.Any(profile =>
                !string.IsNullOrWhiteSpace(profile?["Name"]?.GetValue<string>()) &&
                (profileName is null ||
                 string.Equals(profile?["Name"]?.GetValue<string>(), profileName, StringComparison.Ordinal))) == true)
            return true;
        progress.Report($"No matching {_game.DisplayName} profile was found in FIFA Mod Manager.json.");
        return false;
    }

    /// <summary>
    /// Kills every process whose name equals the executable's file name without extension (for
    /// example "Manager" for a path ending in "Manager.exe"), wherever that process was started
    /// from. Errors are logged instead of thrown, so callers always go on to their fixed two-second
    /// pause.
    /// </summary>
    private async Task CloseFmmProcessesAsync(string fmmExecutablePath)
    {
        try
        {
            string processName = Path.GetFileNameWithoutExtension(fmmExecutablePath);
            var processes = Process.GetProcessesByName(processName); 
            foreach (var process in processes)
            {
                try
                {
                    _logger.LogInformation("Closing FMM process: {ProcessName} (ID: {ProcessId})", processName, process.Id);
                    process.Kill();
                    // Each kill is awaited until exit before the handle is disposed; the wait has
                    // no timeout or token.
                    await process.WaitForExitAsync(); 
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to close FMM process {ProcessId}", process.Id);
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while closing FMM processes");
        }
    }
    /// <summary>
    /// Rebuilds the target profile's AppliedMods so the requested entries come first, in the
    /// requested order, followed by the old entries that were not requested. It then marks the
    /// profile as last used and writes the file back. Old and requested entries are matched by
    /// ModFilePath, ignoring case.
    /// </summary>
    private async Task<bool> UpdateFmmJsonAsync(string fmmJsonPath, List<ModToApplyInfo> modsToApply, string targetProfileName, string gameKey, IProgress<string> progressReporter)
    {
        try
        {
            // The raw bytes are read only to see whether the file starts with the UTF-8 byte order
            // mark. The text read below drops that mark, so this flag is what lets the rewrite
            // keep it.
            byte[] jsonBytes = await File.ReadAllBytesAsync(fmmJsonPath);
            bool hasBom = jsonBytes.Length >= 3 &&
                          jsonBytes[0] == 0xEF &&
                          jsonBytes[1] == 0xBB &&
                          jsonBytes[2] == 0xBF;

            string jsonText = await File.ReadAllTextAsync(fmmJsonPath, Encoding.UTF8);
            // Returns null only for a document that is the literal null; invalid JSON throws
            // JsonException, which the first catch handles.
            var fmmData = JsonNode.Parse(jsonText); 

            if (fmmData == null)
            {
                _logger.LogError("Failed to parse FMM JSON file");
                progressReporter.Report("Error: Could not parse FMM JSON file");
                return false;
            }
            
            // A null name would have passed ValidateProfileAsync as "any profile", so a name is
            // required here before anything changes.
            if (string.IsNullOrWhiteSpace(targetProfileName))
            {
                _logger.LogError("No target FMM profile was provided");
                progressReporter.Report("Error: No FMM profile selected");
                return false;
            }

            JsonNode? targetProfile = null;
            // gameKey is the _game.FmmKey passed by ApplyModsAsync, so this is the same array that
            // ValidateProfileAsync checked.
            var profiles = fmmData["Profiles"]?[gameKey]?.AsArray();
            if (profiles == null)
            {
                _logger.LogError("No {GameKey} profiles found in FMM JSON", gameKey);
                progressReporter.Report($"Error: No {gameKey} profiles found in FMM JSON");
                return false;
            }

            // The first profile with exactly this name (ordinal) is taken; later profiles with the
            // same name are left untouched.
            foreach (var profileNode in profiles)
            {
                if (string.Equals(profileNode?["Name"]?.GetValue<string>(), targetProfileName, StringComparison.Ordinal))
                {
                    targetProfile = profileNode;
                    break;
                }
            }

            if (targetProfile == null)
            {
                _logger.LogError("Selected FMM profile '{ProfileName}' was not found for {GameKey}", targetProfileName, gameKey);
                progressReporter.Report($"Error: FMM profile '{targetProfileName}' was not found");
                return false;
            }

            // A missing or null AppliedMods becomes an empty array, so the merge below always has
            // a list to read.
            var appliedModsNode = targetProfile["AppliedMods"]?.AsArray();
            if (appliedModsNode == null)
            {
                targetProfile["AppliedMods"] = new JsonArray();
                appliedModsNode = targetProfile["AppliedMods"]!.AsArray();
            }

            // Index of old entries by path, ignoring case. For duplicate paths the first entry
            // wins, and entries with a blank ModFilePath are not indexed; that includes separators
            // written by CreateNativeSeparatorEntry.
            var existingModsByPath = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var existingMod in appliedModsNode.OfType<JsonObject>())
            {
                var modFilePath = existingMod["ModFilePath"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(modFilePath) &&
                    !existingModsByPath.ContainsKey(modFilePath))
                {
                    existingModsByPath[modFilePath] = existingMod;
                }
            }

            // Remembers every requested path so the tail loop below skips those entries.
            var targetModPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var synchronizedAppliedMods = new JsonArray();
            int modsAddedCount = 0;
            int modsUpdatedCount = 0;
            int separatorsAddedCount = 0;

            foreach (var modInfo in modsToApply)
            {
                // Separators are always written as new entries at their requested position. Old
                // separators are not kept, because their empty ModFilePath fails the checks in
                // both loops.
                if (modInfo.IsSeparator)
                {
                    synchronizedAppliedMods.Add(CreateNativeSeparatorEntry(modInfo.SeparatorLabel));
                    separatorsAddedCount++;
                    continue;
                }

                // A blank name is skipped with a warning instead of failing the whole update.
                var modPath = modInfo.FileNameInFmm;
                if (string.IsNullOrWhiteSpace(modPath))
                {
                    _logger.LogWarning("Skipping non-separator FMM entry with empty file name");
                    continue;
                }

                targetModPaths.Add(modPath);

                // A reused entry is deep-cloned because the old object still belongs to the old
                // array and a JsonNode can have only one parent; cloning also keeps any other
                // properties stored on it. IsEnabled is rewritten only when it differs, and a
                // missing value counts as true. For example, stored false and requested true sets
                // true and counts one refresh.
                if (existingModsByPath.TryGetValue(modPath, out var existingMod))
                {
                    bool existingEnabled = existingMod["IsEnabled"]?.GetValue<bool?>() ?? true;
                    var refreshedMod = (JsonObject)existingMod.DeepClone();
                    if (existingEnabled != modInfo.IsEnabled)
                    {
                        refreshedMod["IsEnabled"] = modInfo.IsEnabled;
                        modsUpdatedCount++;
                    }
                    synchronizedAppliedMods.Add(refreshedMod);
                }
                else
                {
                    var newModEntry = new JsonObject
                    {
                        ["ModFilePath"] = modPath,
                        ["IsEnabled"] = modInfo.IsEnabled,
                    };

                    synchronizedAppliedMods.Add(newModEntry);
                    // Registering the new entry means a path requested twice is added once as new
                    // and then again as a clone of that new entry.
                    existingModsByPath[modPath] = newModEntry;
                    modsAddedCount++;
                }
            }

            // Old entries that were not requested are kept after the requested ones, in their old
            // relative order, cloned for the same single-parent reason. For an old path that was
            // requested and appeared more than once, only the first copy survives.
            foreach (var existingMod in appliedModsNode.OfType<JsonObject>())
            {
                var modFilePath = existingMod["ModFilePath"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(modFilePath) &&
                    !targetModPaths.Contains(modFilePath))
                {
                    synchronizedAppliedMods.Add(existingMod.DeepClone());
                }
            }

            // Replacing the whole array detaches the old one, so the clones built above are what
            // gets written.
            targetProfile["AppliedMods"] = synchronizedAppliedMods;
            // Records the profile as this game's last used profile; ClearFmmJsonAsync later reads
            // that value to pick the profile to clear.
            SetLastUsedProfileName(fmmData, gameKey, targetProfileName);

            var options = new JsonSerializerOptions { WriteIndented = true };
            // Serializing the JsonNode keeps property order; WriteIndented only changes
            // whitespace.
            string updatedJson = JsonSerializer.Serialize(fmmData, options);

            // Writes the byte order mark only if the original file had one.
            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: hasBom);

            await File.WriteAllTextAsync(fmmJsonPath, updatedJson, encoding);
            
            // Example: 2 new, 1 refreshed and 3 separators give "FMM data updated with 2 new
            // mod(s), 1 existing mod(s) refreshed, 3 separator(s)". With only refreshes the text
            // is "FMM data updated, 1 existing mod(s) refreshed", and with neither new nor
            // refreshed mods nor separators it is just "FMM data updated".
            string message = $"FMM data updated";
            if (modsAddedCount > 0)
                message += $" with {modsAddedCount} new mod(s)";
            if (modsUpdatedCount > 0)
                message += $", {modsUpdatedCount} existing mod(s) refreshed";
            if (separatorsAddedCount > 0)
                message += $", {separatorsAddedCount} separator(s)";
            
            progressReporter.Report(message);
            return true;
        }
        catch (JsonException jsonEx)
        {
            _logger.LogError(jsonEx, "Error parsing FMM JSON file '{JsonPath}'", fmmJsonPath);
            progressReporter.Report("Error: Could not parse FMM JSON file");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating FMM JSON '{JsonPath}'", fmmJsonPath);
            progressReporter.Report($"Error updating FMM data: {ex.Message}");
            return false;
        }
    }
    /// <summary>
    /// Separator rows are written with an empty ModFilePath, disabled, and with a trimmed
    /// SeparatorLabel; a null label becomes an empty string.
    /// </summary>
    private static JsonObject CreateNativeSeparatorEntry(string? label)
    {
        return new JsonObject
        {
            ["ModFilePath"] = string.Empty,
            ["IsEnabled"] = false,
            ["SeparatorLabel"] = (label ?? string.Empty).Trim()
        };
    }

    /// <summary>
    /// Does nothing when the document root is not an object. A missing LastUsedProfileName, or one
    /// that is not an object, is replaced by a new object. Only this game's key inside it is set,
    /// so other games' entries survive whenever it already was an object.
    /// </summary>
    private static void SetLastUsedProfileName(JsonNode fmmData, string gameKey, string targetProfileName)
    {
        if (fmmData is not JsonObject fmmObject)
            return;

        if (fmmObject["LastUsedProfileName"] is not JsonObject lastUsedByGame)
        {
            lastUsedByGame = [];
            fmmObject["LastUsedProfileName"] = lastUsedByGame;
        }

        lastUsedByGame[gameKey] = targetProfileName;
    }

    /// <summary>
    /// Picks one profile of the held game to empty: the one whose Name equals the game's
    /// LastUsedProfileName entry, otherwise the first profile in the array. Returns false only for
    /// parse failures, a missing profile array or errors while reading or writing. Finding nothing
    /// to clear still returns true, with a notice.
    /// </summary>
    private async Task<bool> ClearFmmJsonAsync(string fmmJsonPath, IProgress<string> progressReporter)
    {
        try
        {
            byte[] jsonBytes = await File.ReadAllBytesAsync(fmmJsonPath);
            bool hasBom = jsonBytes.Length >= 3 &&
                          jsonBytes[0] == 0xEF &&
                          jsonBytes[1] == 0xBB &&
                          jsonBytes[2] == 0xBF;

            // Read JSON text with UTF-8 decoding
            string jsonText = await File.ReadAllTextAsync(fmmJsonPath, Encoding.UTF8);
            var fmmData = JsonNode.Parse(jsonText);


            if (fmmData == null)
            {
                _logger.LogError("Failed to parse FMM JSON file");
                progressReporter.Report("Error: Could not parse FMM JSON file");
                return false;
            }
            
            // GetValue<string> throws if the stored value is not a string, and that lands in the
            // generic catch.
            string? lastUsedProfileName = fmmData["LastUsedProfileName"]?[_game.FmmKey]?.GetValue<string>();
            JsonNode? profileToClear = null;
            bool changed = false;
            var profilesNode = fmmData["Profiles"]?[_game.FmmKey]?.AsArray();

            if (profilesNode == null)
            {
                _logger.LogError("No game profiles found in FMM JSON");
                progressReporter.Report("Error: No game profiles found in FMM JSON");
                return false;
            }

            // The comparison uses the string == operator, which is ordinal and case-sensitive. A
            // matching profile sets changed even when it has no AppliedMods node; in that case the
            // file is rewritten without adding the node.
            if (!string.IsNullOrEmpty(lastUsedProfileName))
            {
                foreach (var profileNode in profilesNode)
                {
                    if (profileNode?["Name"]?.GetValue<string>() == lastUsedProfileName)
                    {
                        profileToClear = profileNode; 
                        if (profileNode["AppliedMods"] != null)
                        {
                            profileNode["AppliedMods"] = new JsonArray(); 
                            changed = true; 
                            _logger.LogInformation("Clearing AppliedMods for profile: {ProfileName}", lastUsedProfileName);
                            break; 
                        }
                        else
                        {
                             changed = true;
                            
                            break;
                        }
                    }
                }
            }

            // The fallback runs when no last-used name is stored or no profile has that name, and
            // it applies the same rules to the first array entry. With an empty array nothing is
            // selected, and the method ends with the "not found or already empty" notice but still
            // returns true.
            if (!changed && profilesNode.Count > 0)
            {
                _logger.LogWarning("LastUsedProfileName '{ProfileName}' not found or 'AppliedMods' not present. Trying first game profile.", lastUsedProfileName);

                profileToClear = profilesNode[0];
                if (profileToClear == null)
                {
                    _logger.LogWarning("First game profile entry in FMM JSON is null.");
                }
                else if (profileToClear["AppliedMods"] != null)
                {
                    profileToClear["AppliedMods"] = new JsonArray();
                    changed = true;
                }
                else
                {
                    changed = true;

                }
            }

            if (!changed && profileToClear != null)
            {
                profileToClear["AppliedMods"] = new JsonArray();
                changed = true;
            }

            // Rewrites the file with the original byte order mark setting, as UpdateFmmJsonAsync
            // does.
            if (changed)
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string updatedJson = JsonSerializer.Serialize(fmmData, options); 
                
                var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: hasBom);

                await File.WriteAllTextAsync(fmmJsonPath, updatedJson, encoding); 
                progressReporter.Report("FMM mods updated.");
            }
            else
            {
                _logger.LogWarning("Could not find or clear AppliedMods in any relevant profile.");
                progressReporter.Report("FMM data: AppliedMods list not found or already empty.");
            }
            return true;
        }
        catch (JsonException jsonEx)
        {
             _logger.LogError(jsonEx, "Error parsing FMM JSON file '{JsonPath}'", fmmJsonPath);
             progressReporter.Report("Error: Could not parse FMM JSON file");
             return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating FMM JSON '{JsonPath}'", fmmJsonPath);
            progressReporter.Report($"Error updating FMM data: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Follows the same read, edit and write steps as ClearFmmJsonAsync, but only for the named
    /// profile (first ordinal match). Its AppliedMods is always replaced by an empty array, which
    /// is created if absent. A missing profile returns false instead of falling back to another
    /// profile, and LastUsedProfileName is left unchanged.
    /// </summary>
    private async Task<bool> ClearFmmJsonForProfileAsync(
        string fmmJsonPath,
        string targetProfileName,
        string gameKey,
        IProgress<string> progressReporter)
    {
        try
        {
            byte[] jsonBytes = await File.ReadAllBytesAsync(fmmJsonPath);
            bool hasBom = jsonBytes.Length >= 3 &&
                          jsonBytes[0] == 0xEF &&
                          jsonBytes[1] == 0xBB &&
                          jsonBytes[2] == 0xBF;

            string jsonText = await File.ReadAllTextAsync(fmmJsonPath, Encoding.UTF8);
            var fmmData = JsonNode.Parse(jsonText);

            if (fmmData == null)
            {
                _logger.LogError("Failed to parse FMM JSON file");
                progressReporter.Report("Error: Could not parse FMM JSON file");
                return false;
            }

            // gameKey is the resolved _game.FmmKey passed by the caller, not the raw argument of
            // the public method.
            var profilesNode = fmmData["Profiles"]?[gameKey]?.AsArray();
            if (profilesNode == null)
            {
                _logger.LogError("No {GameKey} profiles found in FMM JSON", gameKey);
                progressReporter.Report($"Error: No {gameKey} profiles found in FMM JSON");
                return false;
            }

            JsonNode? profileToClear = null;
            foreach (var profileNode in profilesNode)
            {
                if (string.Equals(profileNode?["Name"]?.GetValue<string>(), targetProfileName, StringComparison.Ordinal))
                {
                    profileToClear = profileNode;
                    break;
                }
            }

            if (profileToClear == null)
            {
                _logger.LogError("Selected FMM profile '{ProfileName}' was not found for {GameKey} during targeted clear", targetProfileName, gameKey);
                progressReporter.Report($"Error: FMM profile '{targetProfileName}' was not found");
                return false;
            }

            profileToClear["AppliedMods"] = new JsonArray();

            var options = new JsonSerializerOptions { WriteIndented = true };
            string updatedJson = JsonSerializer.Serialize(fmmData, options);

            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: hasBom);

            await File.WriteAllTextAsync(fmmJsonPath, updatedJson, encoding);
            _logger.LogInformation("Cleared AppliedMods for FMM profile {ProfileName} ({GameKey}) without deleting mod files", targetProfileName, gameKey);
            progressReporter.Report($"Cleared FMM profile {targetProfileName}.");
            return true;
        }
        catch (JsonException jsonEx)
        {
            _logger.LogError(jsonEx, "Error parsing FMM JSON file '{JsonPath}'", fmmJsonPath);
            progressReporter.Report("Error: Could not parse FMM JSON file");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing FMM profile '{ProfileName}' in '{JsonPath}'", targetProfileName, fmmJsonPath);
            progressReporter.Report($"Error clearing FMM profile: {ex.Message}");
            return false;
        }
    }
    /// <summary>
    /// Starts the executable through the shell. Returns true whenever Process.Start does not throw,
    /// including when it returns null, so true means only that the start was requested.
    /// </summary>
    private bool LaunchFmm(string fmmExecutablePath)
    {
        try
        {
            var startInfo = new ProcessStartInfo(fmmExecutablePath)
            {
                UseShellExecute = true 
            };
            // The returned handle is not needed, so it is released at once; FMM keeps running.
            Process.Start(startInfo)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch FMM at '{FmmPath}'", fmmExecutablePath);
            return false;
        }
    }
}
}
