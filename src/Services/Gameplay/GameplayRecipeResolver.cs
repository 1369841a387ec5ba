/*
 * Finds the exact file behind each recipe option inside the selected profile's content folder and
 * checks it against the release's recorded identity. ResolveAsync first gates the whole recipe on
 * the profile's creator and the content root, which gives a uniform failure if either is wrong. It
 * then loads the catalogue once and builds a candidate binding for each entry from its release
 * option. RevalidateBindingAsync re-checks one stored binding through the same gates. Both end in
 * VerifyCoreAsync, which runs a fixed chain: relative path, catalogue row, resolved path, reparse
 * points, size, then SHA-256. The first failing step decides the status.
 */
using System.Security.Cryptography;
using FCModHub.Models;
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

/// <summary>
/// Resolves exact-release recipe rows through the selected Mod Hub profile and its source
/// catalogue only. Filenames, source/pack identities, and cached hashes never locate another file.
/// </summary>
public sealed class GameplayRecipeResolver : IGameplayRecipeResolver
{
    /// <summary>
    /// Paths are compared ignoring case on Windows and with exact casing elsewhere, to follow the
    /// usual filesystem rules of each platform.
    /// </summary>
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private readonly ICatalogueService _catalogueService;
    private readonly IModStorageService _modStorageService;

    public GameplayRecipeResolver(
        ICatalogueService catalogueService,
        IModStorageService modStorageService)
    {
        _catalogueService = catalogueService;
        _modStorageService = modStorageService;
    }

    /// <summary>
    /// Produces one resolution per recipe entry, in recipe order. Only cancellation and null
    /// arguments raise exceptions; every other problem is reported as a per-entry status.
    /// </summary>
    public async Task<GameplayRecipeResolution> ResolveAsync(
        GameplayRelease release,
        GameplayRecipe recipe,
        Profile profile,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        ArgumentNullException.ThrowIfNull(recipe);
        ArgumentNullException.ThrowIfNull(profile);
        cancellationToken.ThrowIfCancellationRequested();

        var profileIdentity = GetProfileIdentity(profile);
        var sourceModderName = release.Source.ModderName;
        // Options are grouped rather than turned straight into a dictionary, so a duplicated
        // option ID can be detected per entry instead of throwing.
        var optionGroups = release.Options
            .GroupBy(option => option.OptionId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);

        // A profile from another creator fails every resolvable entry with ProfileCreatorMismatch,
        // before any disk access.
        if (!string.Equals(profile.Creator, sourceModderName, StringComparison.OrdinalIgnoreCase))
        {
            return CreateUniformFailure(
                release, recipe, sourceModderName, profileIdentity, optionGroups,
                GameplayRecipeFileStatus.ProfileCreatorMismatch,
                $"Select a {sourceModderName} profile.");
        }

        // The content root must exist both by its own flag and on disk.
        var contentRoot = _modStorageService.ResolveContentRoot(profile);
        if (contentRoot is null || !contentRoot.Exists || !Directory.Exists(contentRoot.Path))
        {
            return CreateUniformFailure(
                release, recipe, sourceModderName, profileIdentity, optionGroups,
                GameplayRecipeFileStatus.ContentRootUnavailable,
                "The selected profile source folder is unavailable.");
        }

        // The catalogue is fetched once and shared by all entries.
        var catalogue = await _catalogueService.GetIndexAsync(profile, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        var entries = new List<GameplayRecipeEntryResolution>(recipe.Entries.Count);
        foreach (var entry in recipe.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An option ID that is absent, or present two or more times, gives
            // ReleaseOptionMissing. A TryGetValue miss leaves matchingOptions null, so the pattern
            // picks the "absent" message.
            if (!optionGroups.TryGetValue(entry.OptionId, out var matchingOptions) ||
                matchingOptions.Length != 1)
            {
                entries.Add(new GameplayRecipeEntryResolution(
                    entry.OptionId,
                    entry.Required,
                    string.Empty,
                    string.Empty,
                    GameplayRecipeFileStatus.ReleaseOptionMissing,
                    null,
                    null,
                    matchingOptions is { Length: > 1 }
                        ? "The release contains more than one option with this ID."
                        : "The recipe option is absent from the release."));
                continue;
            }

            var option = matchingOptions[0];
            // The expected binding is built entirely from the release option and the profile,
            // never from what is on disk. VerifyCoreAsync then checks the disk against it.
            var candidate = new RecipeFileBinding(
                release.ReleaseId,
                recipe.RecipeId,
                option.OptionId,
                profileIdentity,
                option.File.RelativePath,
                option.File.Sha256,
                option.File.SizeBytes,
                option.Name,
                sourceModderName);
            var verification = await VerifyCoreAsync(
                contentRoot, catalogue, candidate, cancellationToken);
            entries.Add(new GameplayRecipeEntryResolution(
                entry.OptionId,
                entry.Required,
                option.Name,
                option.DisplayName,
                verification.Status,
                verification.Binding,
                verification.ResolvedPath,
                verification.Detail));
        }

        return new GameplayRecipeResolution(
            release.ReleaseId,
            recipe.RecipeId,
            sourceModderName,
            profileIdentity,
            entries);
    }

    /// <summary>
    /// Re-checks a binding saved earlier. It must belong to the same profile identity and to a
    /// profile whose creator matches the binding's modder, ignoring case. The binding's own path,
    /// size and hash are the expected values.
    /// </summary>
    public async Task<GameplayRecipeBindingVerification> RevalidateBindingAsync(
        Profile profile,
        RecipeFileBinding expected,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(expected);
        cancellationToken.ThrowIfCancellationRequested();

        // A binding made under another profile identity is rejected even if that profile holds the
        // same file.
        if (!string.Equals(GetProfileIdentity(profile), expected.ProfileIdentity, StringComparison.Ordinal))
        {
            return Failure(
                GameplayRecipeFileStatus.ProfileIdentityMismatch,
                "The binding belongs to a different installed profile.");
        }

        if (!string.Equals(profile.Creator, expected.ModderName, StringComparison.OrdinalIgnoreCase))
        {
            return Failure(
                GameplayRecipeFileStatus.ProfileCreatorMismatch,
                $"Select a {expected.ModderName} profile.");
        }

        var contentRoot = _modStorageService.ResolveContentRoot(profile);
        if (contentRoot is null || !contentRoot.Exists || !Directory.Exists(contentRoot.Path))
        {
            return Failure(
                GameplayRecipeFileStatus.ContentRootUnavailable,
                "The selected profile source folder is unavailable.");
        }

        var catalogue = await _catalogueService.GetIndexAsync(profile, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return await VerifyCoreAsync(contentRoot, catalogue, expected, cancellationToken);
    }

    /// <summary>
    /// Example: a source ID of " abc " gives "source:abc". A profile with no source ID, or a blank
    /// one, gives "profile:" followed by the trimmed Creator and Name joined with "/".
    /// </summary>
    public string GetProfileIdentity(Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Managed profiles have a stable source ID. Profiles without one are bound to their
        // Creator/name identity.
        return profile.SourceIdentity?.SourceId is { } sourceId &&
               !string.IsNullOrWhiteSpace(sourceId)
            ? "source:" + sourceId.Trim()
            : "profile:" + profile.Creator.Trim() + "/" + profile.Name.Trim();
    }

    /// <summary>
    /// Steps run in order, and each one is reached only if the ones before it pass. The path is
    /// checked before anything is read, and the catalogue row before the file. The size is checked
    /// before the costly hash.
    /// </summary>
    private async Task<GameplayRecipeBindingVerification> VerifyCoreAsync(
        ModContentRoot contentRoot,
        CatalogueIndex catalogue,
        RecipeFileBinding expected,
        CancellationToken cancellationToken)
    {
        // expectedPath is the forward-slash form used for the catalogue comparison and for the
        // returned binding.
        if (!TryNormalizeRelativePath(expected.RelativePath, out var expectedPath))
        {
            return Failure(
                GameplayRecipeFileStatus.InvalidRelativePath,
                "The release file path is not a safe relative .fifamod path.");
        }

        string rootPath;
        string expectedFullPath;
        try
        {
            // Full paths are needed so that "..", separators and casing do not defeat the
            // containment and equality checks below.
            rootPath = Path.GetFullPath(contentRoot.Path);
            expectedFullPath = Path.GetFullPath(
                Path.Combine(rootPath, expectedPath.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Failure(GameplayRecipeFileStatus.InvalidRelativePath, "The release file path is invalid.");
        }

        if (!IsBeneathRoot(rootPath, expectedFullPath))
        {
            return Failure(
                GameplayRecipeFileStatus.InvalidRelativePath,
                "The release file path escapes the selected profile source folder.");
        }

        // An empty catalogue cannot prove any file, so it is reported apart from a missing entry.
        if (catalogue.Count == 0)
        {
            return Failure(
                GameplayRecipeFileStatus.CatalogueMissing,
                "The selected profile has no readable catalogue. Refresh the profile first.");
        }

        // A catalogue row is an exact match only if both its name and its normalised path equal
        // the binding's. A row that matches on just one of them is only recorded as a partial
        // match.
        var exactIdentityMatches = new List<CatalogueItem>();
        var partialIdentityMatch = false;
        foreach (var item in catalogue.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (item.Separator)
            {
                continue;
            }

            var nameMatches = string.Equals(item.Name, expected.OriginalName, StringComparison.Ordinal);
            var pathMatches = TryNormalizeRelativePath(item.RelativePath, out var itemPath) &&
                              string.Equals(itemPath, expectedPath, PathComparison);
            if (nameMatches && pathMatches)
            {
                exactIdentityMatches.Add(item);
            }
            else if (nameMatches || pathMatches)
            {
                partialIdentityMatch = true;
            }
        }

        // Two exact rows would make the choice of file ambiguous, so neither is used.
        if (exactIdentityMatches.Count > 1)
        {
            return Failure(
                GameplayRecipeFileStatus.CatalogueAmbiguous,
                "The catalogue contains duplicate rows for the exact release file.");
        }

        if (exactIdentityMatches.Count == 0)
        {
            // With no exact row, a partial match or a file already at the expected path means the
            // catalogue is out of date (CatalogueStale). Otherwise the file is simply not
            // catalogued (CatalogueEntryMissing).
            return partialIdentityMatch || File.Exists(expectedFullPath)
                ? Failure(
                    GameplayRecipeFileStatus.CatalogueStale,
                    "The catalogue does not match the release file identity. Refresh the profile.")
                : Failure(
                    GameplayRecipeFileStatus.CatalogueEntryMissing,
                    "The release file is not present in the selected profile catalogue.");
        }

        var catalogueItem = exactIdentityMatches[0];
        // The storage service's path for the catalogue row must resolve to the very same full path
        // computed from the release. That way the catalogue cannot redirect verification to
        // another file.
        var resolvedPath = _modStorageService.ResolveModPath(contentRoot, catalogueItem);
        if (string.IsNullOrWhiteSpace(resolvedPath))
        {
            return Failure(GameplayRecipeFileStatus.InvalidRelativePath, "The catalogue row does not resolve to a mod file.");
        }

        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(resolvedPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Failure(GameplayRecipeFileStatus.InvalidRelativePath, "The catalogue path is invalid.");
        }

        // Both checks are needed: the resolved path has to stay under the root and also be equal
        // to the expected full path.
        if (!IsBeneathRoot(rootPath, fullPath) ||
            !string.Equals(fullPath, expectedFullPath, PathComparison))
        {
            return Failure(
                GameplayRecipeFileStatus.InvalidRelativePath,
                "The catalogue path escapes or differs from the release path.");
        }

        if (!File.Exists(fullPath))
        {
            return Failure(
                GameplayRecipeFileStatus.FileMissing,
                "The exact catalogue file is missing from the selected profile source.");
        }

        try
        {
            // File.GetAttributes throws if a segment is missing. That exception is an IOException,
            // so it ends up as ReadError through the catch below.
            if (ContainsReparsePoint(rootPath, expectedPath))
            {
                return Failure(
                    GameplayRecipeFileStatus.InvalidRelativePath,
                    "Recipe files cannot be resolved through symbolic links or junctions.");
            }

            // Size and write time are captured before hashing so that a change during the read can
            // be detected.
            var before = new FileInfo(fullPath);
            var beforeLength = before.Length;
            var beforeWriteUtc = before.LastWriteTimeUtc;
            // A size difference fails fast without reading the content.
            if (beforeLength != expected.SizeBytes)
            {
                return Failure(
                    GameplayRecipeFileStatus.SizeMismatch,
                    $"Expected {expected.SizeBytes} bytes but found {beforeLength} bytes.");
            }

            byte[] digest;
            // FileShare.Read lets others read the file but not write to it while the hash is
            // computed.
            await using (var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 131072,
                options: FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                using var hasher = SHA256.Create();
                digest = await hasher.ComputeHashAsync(stream, cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();

            // Refresh reloads the file's metadata. If it has vanished, or its length or write time
            // differ from before the hash, the digest may not match the content, so the result is
            // FileChanged.
            before.Refresh();
            if (!before.Exists ||
                before.Length != beforeLength ||
                before.LastWriteTimeUtc != beforeWriteUtc)
            {
                return Failure(
                    GameplayRecipeFileStatus.FileChanged,
                    "The mod file changed while it was being verified. Try again.");
            }

            // The digest is stored as lowercase hex. The comparison ignores case, so an expected
            // value in uppercase still matches.
            var sha256 = Convert.ToHexString(digest).ToLowerInvariant();
            if (!string.Equals(sha256, expected.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return Failure(
                    GameplayRecipeFileStatus.HashMismatch,
                    "The file content does not match this gameplay release.");
            }

            // The returned binding carries the normalised path and the computed hash. Its other
            // fields are the same as the expected binding's.
            var verifiedBinding = expected with { RelativePath = expectedPath, Sha256 = sha256 };
            return new GameplayRecipeBindingVerification(
                GameplayRecipeFileStatus.Verified,
                verifiedBinding,
                fullPath,
                null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return Failure(
                GameplayRecipeFileStatus.ReadError,
                "The exact mod file could not be read for verification.");
        }
    }

    /// <summary>
    /// Gives every recipe entry the same failure status and detail. Entries whose option ID is
    /// missing or duplicated get ReleaseOptionMissing with the "absent" message, even for
    /// duplicates, because matching is not of length 1.
    /// </summary>
    private static GameplayRecipeResolution CreateUniformFailure(
        GameplayRelease release,
        GameplayRecipe recipe,
        string sourceModderName,
        string profileIdentity,
        IReadOnlyDictionary<string, GameplayOption[]> options,
        GameplayRecipeFileStatus status,
        string detail)
    {
        var entries = recipe.Entries.Select(entry =>
        {
            options.TryGetValue(entry.OptionId, out var matching);
            var option = matching is { Length: 1 } ? matching[0] : null;
            return new GameplayRecipeEntryResolution(
                entry.OptionId,
                entry.Required,
                option?.Name ?? string.Empty,
                option?.DisplayName ?? string.Empty,
                option is null ? GameplayRecipeFileStatus.ReleaseOptionMissing : status,
                null,
                null,
                option is null ? "The recipe option is absent from the release." : detail);
        }).ToArray();

        return new GameplayRecipeResolution(
            release.ReleaseId,
            recipe.RecipeId,
            sourceModderName,
            profileIdentity,
            entries);
    }

    private static GameplayRecipeBindingVerification Failure(
        GameplayRecipeFileStatus status,
        string detail) =>
        new(status, null, null, detail);

    /// <summary>
    /// Accepts only a plain relative path ending in .fifamod. Backslashes become forward slashes.
    /// Rooted paths, colons, empty, "." or ".." segments, trailing spaces or dots, wildcard and
    /// pipe characters, control characters and reserved device names are rejected. Example:
    /// "mods\\Kit.fifamod" gives "mods/Kit.fifamod", while "mods/../Kit.fifamod" and "a//b.fifamod"
    /// are rejected.
    /// </summary>
    private static bool TryNormalizeRelativePath(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(['\0', '\r', '\n']) >= 0 ||
            Path.IsPathRooted(value) || value.Contains(':'))
        {
            return false;
        }

        var slashNormalized = value.Replace('\\', '/');
        if (slashNormalized.StartsWith('/') || slashNormalized.EndsWith('/'))
        {
            return false;
        }

        var segments = slashNormalized.Split('/');
        // An empty segment catches doubled separators such as "a//b" that survive the leading and
        // trailing checks.
        if (segments.Any(segment =>
                string.IsNullOrEmpty(segment) ||
                segment is "." or ".." ||
                segment.EndsWith(' ') ||
                segment.EndsWith('.') ||
                segment.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0 ||
                segment.Any(char.IsControl) ||
                IsWindowsReservedName(segment)))
        {
            return false;
        }

        // Only the last segment's extension is checked, ignoring case, so "Kit.FIFAMOD" passes.
        if (!string.Equals(Path.GetExtension(segments[^1]), ".fifamod", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        normalized = string.Join('/', segments);
        return true;
    }

    /// <summary>
    /// Checks only the part before the first dot. So "con.txt" counts as reserved, like "COM1"
    /// through "COM9" and "LPT1" through "LPT9". "COM0" and "COM10" do not.
    /// </summary>
    private static bool IsWindowsReservedName(string segment)
    {
        var baseName = segment.Split('.')[0];
        return baseName.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
               baseName.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
               baseName.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
               baseName.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
               (baseName.Length == 4 &&
                (baseName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                 baseName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                baseName[3] is >= '1' and <= '9');
    }

    /// <summary>
    /// A separator is added to the root before the prefix test. Example: root "/data/root" does not
    /// contain "/data/root2/a.fifamod", because the prefix tested is "/data/root/".
    /// </summary>
    private static bool IsBeneathRoot(string rootPath, string candidatePath)
    {
        var normalizedRoot = rootPath.EndsWith(Path.DirectorySeparatorChar) ||
                             rootPath.EndsWith(Path.AltDirectorySeparatorChar)
            ? rootPath
            : rootPath + Path.DirectorySeparatorChar;
        return candidatePath.StartsWith(normalizedRoot, PathComparison);
    }

    /// <summary>
    /// Walks the path one segment at a time from the root, checking each directory and the file
    /// itself. The root folder's own attributes are not checked.
    /// </summary>
    private static bool ContainsReparsePoint(string rootPath, string normalizedRelativePath)
    {
        var current = rootPath;
        foreach (var segment in normalizedRelativePath.Split('/'))
        {
            current = Path.Combine(current, segment);

            // Recipes deliberately refuse indirect file paths.
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }
        }
        return false;
    }
}
