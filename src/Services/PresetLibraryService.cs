/*
 * Loads, lists and saves preset JSON files in the presets directory, and resolves each preset
 * option to a source file across the active modder profiles. Loading deserializes the file and,
 * when a recipe binding store is present, rehydrates its bindings under the file name without
 * extension, the same name saving passes to the store. Processing copies every option and settles
 * separators directly. Recipe-bound rows are checked through the gameplay resolver. Plain rows are
 * searched through one resolution context per profile, built from its catalogue index and content
 * root, with a lazy directory scan as fallback. Saving writes a temporary file, then swaps it in
 * between preparing and committing a binding transaction, and aborts that transaction on any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FCModHub.Models;
using FCModHub.Services.Gameplay;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace FCModHub.Services;

public class PresetLibraryService : IPresetLibraryService
{
    private readonly ILogger<PresetLibraryService> _logger;
    private readonly IPathService _pathService;
    private readonly ICatalogueService _catalogueService;
    private readonly IModStorageService _modStorageService;
    /// <summary>
    /// Optional: when null, loading skips rehydration, saving skips the binding transaction, and
    /// delete and rename complete at once without doing anything.
    /// </summary>
    private readonly IRecipeBindingStore? _recipeBindingStore;
    /// <summary>
    /// Optional: when null, every recipe-bound option ends with Error status, because verification
    /// is unavailable.
    /// </summary>
    private readonly IGameplayRecipeResolver? _gameplayRecipeResolver;

    public PresetLibraryService(
        ILogger<PresetLibraryService> logger, 
        IPathService pathService, 
        ICatalogueService catalogueService, 
        IModStorageService modStorageService,
        IRecipeBindingStore? recipeBindingStore = null,
        IGameplayRecipeResolver? gameplayRecipeResolver = null)
    {
        _logger = logger;
        _pathService = pathService;
        _catalogueService = catalogueService;
        _modStorageService = modStorageService;
        _recipeBindingStore = recipeBindingStore;
        _gameplayRecipeResolver = gameplayRecipeResolver;
    }

    /// <summary>
    /// Returns null for an empty or nonexistent path and for a file whose JSON deserializes to
    /// null; read and JSON errors are logged and rethrown rather than turned into null.
    /// </summary>
    public async Task<Preset?> LoadPresetAsync(string presetPath, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(presetPath) || !File.Exists(presetPath))
        {
            _logger.LogError("Preset file not found: {PresetPath}", presetPath);
            return null;
        }

        progress?.Report($"Reading preset data from {Path.GetFileName(presetPath)}...");

        try
        {
            var json = await File.ReadAllTextAsync(presetPath, cancellationToken);
            var preset = JsonSerializer.Deserialize<Preset>(json);
            
            if (preset == null)
            {
                // Only the start of the content is logged: a 2000-character file logs characters 0
                // to 499, a 40-character file logs all 40.
                _logger.LogError("Failed to deserialize preset data from {PresetPath}. Content was: {JsonContent}", presetPath, json.Substring(0, Math.Min(json.Length, 500)));
                return null;
            }

            if (_recipeBindingStore != null)
                await _recipeBindingStore.RehydrateAsync(preset, Path.GetFileNameWithoutExtension(presetPath), cancellationToken);

            return preset;
        }
        catch (JsonException jsonEx)
        {
            _logger.LogError(jsonEx, "Invalid JSON in preset file: {PresetPath}", presetPath);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading preset {PresetPath}", presetPath);
            throw;
        }
    }

    /// <summary>
    /// Produces a new list of copies in the same order as preset.Options and writes only to the
    /// copies; a null preset or one without options yields an empty list.
    /// </summary>
    public async Task<List<ModOption>> ProcessPresetAsync(
        Preset preset, 
        Dictionary<string, Profile>? activeProfiles, 
        IProgress<string>? progress,
        CancellationToken cancellationToken = default)
    {
        if (preset == null || preset.Options == null || !preset.Options.Any())
        {
            _logger.LogWarning("Preset has no options to process or preset is null.");
            return new List<ModOption>();
        }

        // Build per-profile resolution contexts in the same order the profiles were added.
        var profilesInPriorityOrder = activeProfiles?.Values.ToList()
                                      ?? new List<Profile>();

        // Contexts are built only when some non-separator row has no binding; otherwise no
        // catalogue index is fetched and the list stays empty.
        var contexts = new List<ProfileResolutionContext>();

        if (preset.Options.Any(option => !option.Separator && option.RecipeBinding == null))
        {
            foreach (var profile in profilesInPriorityOrder)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Indexes are fetched one profile at a time, with a cancellation check before each
                // fetch.
                var index = await _catalogueService.GetIndexAsync(profile, cancellationToken);
                contexts.Add(new ProfileResolutionContext(profile, index, _modStorageService.ResolveContentRoot(profile), _modStorageService, _logger));
            }
        }

        var resolvedOptions = new List<ModOption>();
        var totalMods = preset.Options.Count;

        for (var index = 0; index < preset.Options.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var option = preset.Options[index];
            progress?.Report($"Processing {option.Name} ({index + 1}/{totalMods})...");

            // Each copy starts as NotFound. The empty `with` gives the copy its own binding
            // record, so a binding replaced later does not change the preset's.
            var modOptionCopy = new ModOption
            {
                Name = option.Name,
                Comment = option.Comment,
                Category = option.Category,
                Separator = option.Separator,
                Tag = option.Tag,
                Modder = option.Modder,
                RecipeBinding = option.RecipeBinding == null ? null : option.RecipeBinding with { },
                Status = ModStatus.NotFound
            };

            // Separators never touch a profile: they count as Copied with an empty source path,
            // unless they carry a binding, which makes them Error.
            if (modOptionCopy.Separator)
            {
                if (modOptionCopy.RecipeBinding != null)
                {
                    modOptionCopy.Status = ModStatus.Error;
                    modOptionCopy.StatusDetail = "A separator cannot carry a recipe file binding.";
                }
                else
                {
                    modOptionCopy.Status = ModStatus.Copied;
                    modOptionCopy.SourcePath = string.Empty;
                }
                resolvedOptions.Add(modOptionCopy);
                continue;
            }

            // Bound rows bypass the catalogue search and are judged only by exact recipe
            // verification.
            if (option.RecipeBinding != null)
            {
                await ResolveBoundOptionAsync(option, modOptionCopy, profilesInPriorityOrder, cancellationToken);
                resolvedOptions.Add(modOptionCopy);
                continue;
            }

            // Reached when activeProfiles is null or empty, because the contexts were built from
            // that list.
            if (contexts.Count == 0)
            {
                _logger.LogWarning("No active profiles to search for mod: {OptionName}", option.Name);
                modOptionCopy.StatusDetail = "No active modder profiles.";
                resolvedOptions.Add(modOptionCopy);
                continue;
            }

            // A preset can name thousands of options and each one walks every
            // profile context. Doing that on the UI thread froze the app on
            // import. The copy is independent of every other copy, so only the
            // enumeration itself has to leave the UI thread.
            await Task.Run(() => ResolveOption(option, modOptionCopy, contexts, cancellationToken),
                cancellationToken);

            resolvedOptions.Add(modOptionCopy);
        }

        // Runs after every row, so each unusable or scan-using profile is logged once rather than
        // once per mod.
        LogUnavailableSources(contexts);

        progress?.Report("Preset loaded successfully!");
        return resolvedOptions;
    }

    /// <summary>
    /// Sets Error first and switches to Copied only at the end, so each early return leaves Error
    /// with its own reason. Rows pass only if name and modder match the binding ordinally (null
    /// modder compared as empty), a resolver exists, exactly one active profile has the bound
    /// identity, and revalidation verifies a non-blank path.
    /// </summary>
    private async Task ResolveBoundOptionAsync(ModOption option, ModOption resolved,
        IReadOnlyList<Profile> activeProfiles, CancellationToken cancellationToken)
    {
        var binding = option.RecipeBinding!;
        resolved.Status = ModStatus.Error;

        if (!string.Equals(option.Name, binding.OriginalName, StringComparison.Ordinal)
            || !string.Equals(option.Modder ?? string.Empty, binding.ModderName, StringComparison.Ordinal))
        {
            resolved.StatusDetail = "The preset row no longer matches its exact recipe identity.";
            return;
        }

        if (_gameplayRecipeResolver == null)
        {
            resolved.StatusDetail = "Exact recipe file verification is unavailable.";
            return;
        }

        var matchingProfiles = activeProfiles
            .Where(profile => string.Equals(
                _gameplayRecipeResolver.GetProfileIdentity(profile),
                binding.ProfileIdentity,
                StringComparison.Ordinal))
            .Take(2)
            .ToList();
        if (matchingProfiles.Count == 0)
        {
            resolved.StatusDetail = "The profile bound to this recipe is not active.";
            return;
        }
        if (matchingProfiles.Count > 1)
        {
            resolved.StatusDetail = "More than one active profile has this recipe identity.";
            return;
        }

        var verification = await _gameplayRecipeResolver.RevalidateBindingAsync(
            matchingProfiles[0], binding, cancellationToken);
        if (!verification.IsVerified || string.IsNullOrWhiteSpace(verification.ResolvedPath))
        {
            resolved.StatusDetail = verification.Detail
                ?? $"Exact recipe verification failed ({verification.Status}).";
            return;
        }

        resolved.Status = ModStatus.Copied;
        resolved.SourcePath = verification.ResolvedPath;
        resolved.StatusDetail = string.Empty;
        // Keeps the resolver's refreshed binding when it returns one, otherwise a copy of the
        // stored binding.
        resolved.RecipeBinding = verification.Binding == null ? binding with { } : verification.Binding with { };
    }

    /// <summary>
    /// Separates "profile knows nothing of this mod" from "catalogue lists it but no file exists",
    /// which decides the status detail shown.
    /// </summary>
    private enum ResolutionOutcome
    {
        NotInProfile,
        CatalogueHitFileMissing,
        Resolved
    }

    /// <summary>
    /// Everything needed to resolve mods against one profile: its content
    /// root, its catalogue join map, and (only if some preset mod missed the
    /// catalogue) a lazily built filename scan for legacy filename-only
    /// catalogues.
    /// </summary>
    private sealed class ProfileResolutionContext
    {
        private readonly IModStorageService _modStorageService;
        private readonly ILogger _logger;
        /// <summary>
        /// Null until the first lookup that needs it, then reused for every later lookup in this
        /// context, including after a failed scan.
        /// </summary>
        private Dictionary<string, string>? _fallbackScan;

        public ProfileResolutionContext(Profile profile, CatalogueIndex index, ModContentRoot? contentRoot,
            IModStorageService modStorageService, ILogger logger)
        {
            Profile = profile;
            Index = index;
            ContentRoot = contentRoot;
            _modStorageService = modStorageService;
            _logger = logger;
        }

        public Profile Profile { get; }
        public CatalogueIndex Index { get; }
        public ModContentRoot? ContentRoot { get; }
        public bool UsedFallbackScan { get; private set; }
        /// <summary>
        /// A profile is searchable only with a configured root that exists; otherwise ResolveOption
        /// skips it and records it as unusable.
        /// </summary>
        public bool IsUsable => ContentRoot is { Exists: true };
        public string UnusableReason => ContentRoot == null
            ? "profile has no configured source path"
            : "content root does not exist";

        /// <summary>
        /// Tries the catalogue path first. The scan is consulted both when the name is not
        /// catalogued and when the catalogued file is gone. CatalogueHitFileMissing is returned
        /// only when the index knew the name and the scan also failed.
        /// </summary>
        public ResolutionOutcome TryResolve(string modName, out string? resolvedPath)
        {
            resolvedPath = null;
            if (ContentRoot == null || string.IsNullOrWhiteSpace(modName))
            {
                return ResolutionOutcome.NotInProfile;
            }

            var triedCatalogue = false;
            if (Index.TryGetByName(modName, out var modInfo))
            {
                triedCatalogue = true;
                var catalogueServePath = _modStorageService.ResolveModPath(ContentRoot, modInfo);
                if (catalogueServePath != null && File.Exists(catalogueServePath))
                {
                    resolvedPath = catalogueServePath;
                    return ResolutionOutcome.Resolved;
                }
            }

            // When the catalogue does not lead to an existing file, a scan of
            // the content root by file name lets the matching physical file be
            // found without waiting for the user to refresh the profile.
            if (GetFallbackScan().TryGetValue(modName, out var scanPath))
            {
                UsedFallbackScan = true;
                resolvedPath = scanPath;
                return ResolutionOutcome.Resolved;
            }

            return triedCatalogue ? ResolutionOutcome.CatalogueHitFileMissing : ResolutionOutcome.NotInProfile;
        }

        /// <summary>
        /// Keys are file names without ".fifamod", compared case-insensitively. TryAdd keeps the
        /// first path enumerated, so with A/x.fifamod and B/X.fifamod only one is ever served.
        /// </summary>
        private Dictionary<string, string> GetFallbackScan()
        {
            if (_fallbackScan != null)
            {
                return _fallbackScan;
            }

            _fallbackScan = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // An empty map is cached for a missing root, so later lookups do not retry.
            if (ContentRoot == null || !ContentRoot.Exists)
            {
                return _fallbackScan;
            }

            try
            {
                foreach (var modFilePath in Directory.EnumerateFiles(ContentRoot.Path, "*.fifamod", SearchOption.AllDirectories))
                {
                    _fallbackScan.TryAdd(Path.GetFileNameWithoutExtension(modFilePath), modFilePath);
                }
            }
            catch (Exception ex)
            {
                // Entries added before the failure stay in the map, and the partial map is cached.
                _logger.LogWarning(ex, "Could not scan content root for profile {ProfileName}", Profile.Name);
            }

            return _fallbackScan;
        }
    }

    /// <summary>
    /// Runs on the thread pool, but each call is awaited before the next starts, so the contexts'
    /// lazy scan and UsedFallbackScan flag are never touched by two threads at once.
    /// </summary>
    private void ResolveOption(
        ModOption option,
        ModOption resolved,
        IReadOnlyList<ProfileResolutionContext> contexts,
        CancellationToken cancellationToken)
    {
        // When the preset names the modder who was using this mod, resolve
        // against that modder first. This prevents accidental resolution to
        // the wrong modder when two active profiles share the same mod name.
        // Stable-sort the attributed modder's contexts to the front; other
        // contexts follow in their original priority order. If no context
        // matches the named modder, we still fall through to the unfiltered
        // order so the mod can resolve from any active profile as before.
        IEnumerable<ProfileResolutionContext> searchOrder = contexts;
        if (!string.IsNullOrWhiteSpace(option.Modder))
        {
            // Sorting on a bool descending puts true first, and LINQ ordering is stable. With
            // contexts A(creator "x"), B("y"), C("y") and Modder "Y", the order is B, C, A.
            searchOrder = searchOrder.OrderByDescending(context =>
                string.Equals(context.Profile.Creator, option.Modder, StringComparison.OrdinalIgnoreCase));
        }

        // Both flags only choose the status detail when nothing resolves.
        var triedAnyCatalogue = false;
        var hadUnusableProfile = false;
        foreach (var context in searchOrder)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!context.IsUsable)
            {
                hadUnusableProfile = true;
                continue;
            }

            // NotInProfile simply moves on to the next context; the first Resolved outcome wins.
            var outcome = context.TryResolve(option.Name, out var resolvedPath);
            if (outcome == ResolutionOutcome.CatalogueHitFileMissing)
            {
                triedAnyCatalogue = true;
                continue;
            }

            if (outcome == ResolutionOutcome.Resolved)
            {
                resolved.Status = ModStatus.Copied;
                resolved.SourcePath = resolvedPath;
                resolved.StatusDetail = string.Empty;
                return;
            }
        }

        // Detail priority: a catalogued but missing file beats an unusable profile, which beats a
        // plain miss.
        resolved.Status = ModStatus.NotFound;
        resolved.StatusDetail = triedAnyCatalogue
            ? "File missing from the mod library — refresh the modder profile."
            : hadUnusableProfile
                ? "Source folder unavailable (moved, renamed, or on a disconnected drive)."
                : "Not found in any active modder profile.";
    }

    private void LogUnavailableSources(IReadOnlyList<ProfileResolutionContext> contexts)
    {
        foreach (var context in contexts.Where(c => !c.IsUsable))
        {
            // A context without a content root logs an empty path alongside the "no configured
            // source path" reason.
            _logger.LogWarning("Profile {ProfileName} could not be searched: {Reason} ({Path})",
                context.Profile.Name, context.UnusableReason, _pathService.GetRelativePathForLogging(context.ContentRoot?.Path ?? string.Empty));
        }

        foreach (var context in contexts.Where(c => c.UsedFallbackScan))
        {
            _logger.LogInformation("Profile {ProfileName}: fell back to a directory scan for at least one mod. The catalogue is stale or predates relative paths — refresh the profile.", context.Profile.Name);
        }
    }

    /// <summary>
    /// Returns file names without ".json", sorted with the default string comparison; a missing
    /// directory gives an empty list, and other errors are logged and rethrown.
    /// </summary>
    public async Task<List<string>> GetAvailablePresetsAsync()
    {
        var presetsDir = _pathService.PresetsDir;
        var presets = new List<string>();

        try
        {
            if (!Directory.Exists(presetsDir))
            {
                _logger.LogWarning("Presets directory not found: {PresetsDir}", presetsDir);
                return presets;
            }

            // Only the directory listing and sort move to the thread pool.
            return await Task.Run(() =>
            {
                foreach (var file in Directory.GetFiles(presetsDir, "*.json"))
                {
                    presets.Add(Path.GetFileNameWithoutExtension(file));
                }
                return presets.OrderBy(p => p).ToList();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting available presets from {PresetsDir}", presetsDir);
            throw;
        }
    }

    public async Task SavePresetAsync(Preset preset, string presetName, CancellationToken cancellationToken = default)
    {
        // The trimmed name is used for both the file and the binding store, matching the key
        // LoadPresetAsync derives from the file name.
        var trimmedName = presetName.Trim();
        var presetPath = Path.Combine(_pathService.PresetsDir, trimmedName + ".json");
        var temporaryPath = Path.Combine(_pathService.PresetsDir, trimmedName + ".json.tmp");

        // Serialize the complete preset before creating a transaction. A
        // serializer failure must leave the previous preset and bindings
        // untouched; the write order below still rolls both back on failure.
        var json = JsonSerializer.Serialize(preset, new JsonSerializerOptions { WriteIndented = true });
        RecipeBindingSaveTransaction? bindingTransaction = null;

        try
        {
            // Stage the recipe bindings before exposing the preset under its
            // visible name.
            if (_recipeBindingStore != null)
                bindingTransaction = await _recipeBindingStore.PrepareSaveAsync(preset, trimmedName, cancellationToken);

            // The full content goes to the .tmp file first, so the visible preset is replaced in
            // one step rather than written partially.
            await File.WriteAllTextAsync(temporaryPath, json, cancellationToken);
            if (File.Exists(presetPath))
                File.Replace(temporaryPath, presetPath, null);
            else
                File.Move(temporaryPath, presetPath);

            // Committed only after the preset file is in place under its visible name.
            if (bindingTransaction != null)
                await _recipeBindingStore!.CommitSaveAsync(bindingTransaction, cancellationToken);
        }
        catch
        {
            if (File.Exists(temporaryPath))
            {
                // A failed delete is ignored so that it does not hide the original exception
                // rethrown below.
                try { File.Delete(temporaryPath); } catch { }
            }
            if (bindingTransaction != null)
                await _recipeBindingStore!.AbortSaveAsync(bindingTransaction, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Completes immediately when no binding store is configured; the same holds for
    /// RenameRecipeBindingsAsync.
    /// </summary>
    public Task DeleteRecipeBindingsAsync(string presetName, CancellationToken cancellationToken = default) =>
        _recipeBindingStore?.DeleteAsync(presetName, cancellationToken) ?? Task.CompletedTask;

    public Task RenameRecipeBindingsAsync(string oldPresetName, string newPresetName,
        CancellationToken cancellationToken = default) =>
        _recipeBindingStore?.RenameAsync(oldPresetName, newPresetName, cancellationToken) ?? Task.CompletedTask;
}
