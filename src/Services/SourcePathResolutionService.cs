using System.Text.Json;
using System.Text.RegularExpressions;
using FCModHub.Models;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services;

/// <summary>
/// Looks for a profile's source among the sibling folders of its saved path. A folder is known to
/// be the same source by the marker file that EnsureSourceIdentityAsync leaves in it (holding the
/// profile's SourceId) or by the persisted signature; other folders are only scored by how many
/// catalogue mods they hold.
/// </summary>
public class SourcePathResolutionService : ISourcePathResolutionService
{
    /// <summary>
    /// The serialized <see cref="SourceIdentity"/> of the profile whose source the folder is.
    /// </summary>
    internal const string MarkerFileName = ".fcmodhub-source.json";

    /// <summary>
    /// An unmarked version folder must hold at least this share of the catalogue's mods.
    /// </summary>
    private const double RelationshipThreshold = 0.5;

    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    /// <summary>
    /// A trailing version, e.g. "Realism Pack v2.1" gives family "Realism Pack" and 2.1.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"^(?<family>.*?)[\s._-]*(?<display>v?(?<numbers>\d+(?:[._]\d+)*))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly ILogger<SourcePathResolutionService> _logger;
    private readonly ICatalogueService _catalogueService;
    private readonly ISourceSignatureService _sourceSignatureService;
    private readonly IFileSystemService _fileSystemService;

    public SourcePathResolutionService(
        ILogger<SourcePathResolutionService> logger,
        ICatalogueService catalogueService,
        ISourceSignatureService sourceSignatureService,
        IFileSystemService fileSystemService)
    {
        _logger = logger;
        _catalogueService = catalogueService;
        _sourceSignatureService = sourceSignatureService;
        _fileSystemService = fileSystemService;
    }

    /// <summary>
    /// AutoResolved only when exactly one sibling carries this profile's marker or its exact
    /// signature. Folders marked for another source are skipped.
    /// </summary>
    public async Task<SourcePathResolutionResult> ResolveAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profile.SourcePath))
        {
            return NotFound("No source path is saved.");
        }

        if (Directory.Exists(profile.SourcePath))
        {
            return new SourcePathResolutionResult(
                SourcePathResolutionStatus.NotNeeded, profile.SourcePath, 1d, [], "The saved source path exists.");
        }

        string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(profile.SourcePath));
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
        {
            return NotFound("The folder that held the saved source path no longer exists.");
        }

        CatalogueIndex catalogue = await _catalogueService.GetIndexAsync(profile, cancellationToken);
        string? sourceId = profile.SourceIdentity?.SourceId;
        string? fingerprint = profile.SourceSignature?.Fingerprint;
        var candidates = new List<SourcePathCandidate>();

        foreach (string dir in Directory.EnumerateDirectories(parent))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                string? markerId = ReadMarker(dir);
                if (markerId != null && !string.Equals(markerId, sourceId, StringComparison.Ordinal))
                {
                    continue;
                }

                ContentMatch match = await MatchContentAsync(dir, catalogue);
                bool signatureMatches = !string.IsNullOrWhiteSpace(fingerprint)
                    && match.FileCount == profile.SourceSignature!.FileCount
                    && (await _sourceSignatureService.ComputeAsync(dir, cancellationToken)).Fingerprint == fingerprint;

                if (markerId == null && !signatureMatches && match.MatchedItems == 0)
                {
                    continue;
                }

                var evidence = new List<string>();
                if (markerId != null) evidence.Add("saved folder marker matches");
                if (signatureMatches) evidence.Add("file signature matches");
                evidence.Add(match.Evidence);

                candidates.Add(new SourcePathCandidate(
                    dir,
                    markerId != null || signatureMatches ? 1d : match.Score,
                    markerId != null
                        ? SourcePathResolutionMethod.Marker
                        : signatureMatches
                            ? SourcePathResolutionMethod.CatalogueFingerprint
                            : SourcePathResolutionMethod.SiblingSearch,
                    string.Join("; ", evidence),
                    match.MatchedItems,
                    match.ItemCount,
                    match.MatchedFiles,
                    match.FileCount,
                    0,
                    null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "Skipped unreadable folder {Folder} while locating a source folder", dir);
            }
        }

        candidates = candidates
            .OrderByDescending(IsConfident)
            .ThenByDescending(c => c.Confidence)
            .ThenByDescending(c => c.MatchedCatalogueItems)
            .ThenBy(c => c.Path, StringComparer.Ordinal)
            .ToList();

        if (candidates.Count == 0)
        {
            return NotFound("No sibling folder holds this profile's mods.");
        }

        int confidentCount = candidates.Count(IsConfident);
        if (confidentCount == 1)
        {
            return new SourcePathResolutionResult(
                SourcePathResolutionStatus.AutoResolved,
                candidates[0].Path,
                candidates[0].Confidence,
                candidates,
                "Exactly one folder is the saved source.");
        }

        return new SourcePathResolutionResult(
            SourcePathResolutionStatus.CandidateConfirmationRequired,
            null,
            candidates[0].Confidence,
            candidates,
            confidentCount > 1
                ? "More than one folder matches the saved source."
                : "No folder is confidently the saved source.");
    }

    /// <summary>
    /// Suggests sibling folders named as a newer version of the source folder (same name, higher
    /// trailing number). A folder with this profile's marker gets full confidence; an unmarked one
    /// is scored by its share of the catalogue's mods and must reach the relationship threshold.
    /// The result always asks for confirmation.
    /// </summary>
    public async Task<SourcePathResolutionResult> DiscoverVersionMigrationCandidatesAsync(
        Profile profile,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profile.SourcePath) || !Directory.Exists(profile.SourcePath))
        {
            return NotFound("The saved source folder does not exist.");
        }

        string sourcePath = Path.TrimEndingDirectorySeparator(profile.SourcePath);
        NamedVersionSequence? currentVersion = ParseVersion(Path.GetFileName(sourcePath));
        string? parent = Path.GetDirectoryName(sourcePath);
        if (currentVersion == null || string.IsNullOrEmpty(parent))
        {
            return NotFound("The source folder name carries no version number.");
        }

        CatalogueIndex catalogue = await _catalogueService.GetIndexAsync(profile, cancellationToken);
        string? sourceId = profile.SourceIdentity?.SourceId;
        var candidates = new List<SourcePathCandidate>();

        foreach (string dir in Directory.EnumerateDirectories(parent))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.Equals(Path.TrimEndingDirectorySeparator(dir), sourcePath, PathComparison))
            {
                continue;
            }

            NamedVersionSequence? version = ParseVersion(Path.GetFileName(dir));
            int distance = 0;
            VersionSignalComparison signal = version == null
                ? VersionSignalComparison.None
                : CompareVersions(currentVersion, version, out distance);
            // Folders of another name are not versions of this source at all.
            if (version == null || signal == VersionSignalComparison.None)
            {
                continue;
            }

            try
            {
                string? markerId = ReadMarker(dir);
                bool marked = markerId != null && string.Equals(markerId, sourceId, StringComparison.Ordinal);
                bool historical = profile.SourcePathHistory.Any(p =>
                    string.Equals(Path.TrimEndingDirectorySeparator(p), dir, PathComparison));
                ContentMatch match = await MatchContentAsync(dir, catalogue);

                VersionDiscoveryRejectionReason rejection =
                    GetRejection(markerId != null && !marked, marked, historical, signal, match);
                if (rejection != VersionDiscoveryRejectionReason.None)
                {
                    _logger.LogDebug(
                        "Version folder {Folder} rejected for {ProfileName}: {Reason}", dir, profile.Name, rejection);
                    continue;
                }

                candidates.Add(new SourcePathCandidate(
                    dir,
                    marked ? 1d : match.ItemScore,
                    SourcePathResolutionMethod.VersionDiscovery,
                    (marked ? "saved folder marker matches; " : string.Empty) + signal.Evidence + "; " + match.Evidence,
                    match.MatchedItems,
                    match.ItemCount,
                    match.MatchedFiles,
                    match.FileCount,
                    distance,
                    version.Display));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "Skipped unreadable folder {Folder} during version discovery", dir);
            }
        }

        if (candidates.Count == 0)
        {
            return NotFound("No newer version folder was found.");
        }

        candidates = candidates
            .OrderByDescending(c => c.Confidence)
            .ThenByDescending(c => c.VersionDistance)
            .ThenBy(c => c.Path, StringComparer.Ordinal)
            .ToList();

        return new SourcePathResolutionResult(
            SourcePathResolutionStatus.CandidateConfirmationRequired,
            null,
            candidates[0].Confidence,
            candidates,
            "Possible newer version folders need confirmation.");
    }

    /// <summary>
    /// An existing SourceId is kept. The marker in the source folder is (re)written when it does
    /// not hold the profile's SourceId; a folder that cannot be written to only loses the marker.
    /// </summary>
    public async Task EnsureSourceIdentityAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profile.SourceIdentity?.SourceId))
        {
            profile.SourceIdentity = new SourceIdentity { SourceId = Guid.NewGuid().ToString("N") };
        }

        if (string.IsNullOrWhiteSpace(profile.SourcePath) || !Directory.Exists(profile.SourcePath))
        {
            return;
        }

        try
        {
            if (ReadMarker(profile.SourcePath) != profile.SourceIdentity.SourceId)
            {
                await File.WriteAllTextAsync(
                    Path.Combine(profile.SourcePath, MarkerFileName),
                    JsonSerializer.Serialize(profile.SourceIdentity),
                    cancellationToken);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not write the source marker for {ProfileName}", profile.Name);
        }
    }

    /// <summary>
    /// Keeps the SourceId, records the old path in SourcePathHistory (once) and marks the new
    /// folder. The caller saves the profile.
    /// </summary>
    public async Task MigrateSourceIdentityAsync(
        Profile profile,
        string oldSourcePath,
        CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(oldSourcePath)
            && !string.Equals(oldSourcePath, profile.SourcePath, PathComparison)
            && !profile.SourcePathHistory.Any(p => string.Equals(p, oldSourcePath, PathComparison)))
        {
            profile.SourcePathHistory.Add(oldSourcePath);
        }

        await EnsureSourceIdentityAsync(profile, cancellationToken);
        _logger.LogInformation(
            "Migrated source identity of {ProfileName} from {OldSourcePath} to {NewSourcePath}",
            profile.Name,
            oldSourcePath,
            profile.SourcePath);
    }

    private static VersionDiscoveryRejectionReason GetRejection(
        bool markedForAnotherSource,
        bool marked,
        bool historical,
        VersionSignalComparison signal,
        ContentMatch match)
    {
        if (markedForAnotherSource) return VersionDiscoveryRejectionReason.MarkerBelongsToAnotherProfile;
        // A folder the profile has already moved away from comes back only as a newer version.
        if (historical && signal.Score <= 0) return VersionDiscoveryRejectionReason.HistoricalPathWithoutNewerEvidence;
        if (signal.IsOlderComparableVersion) return VersionDiscoveryRejectionReason.OlderVersion;
        if (signal.Score <= 0) return VersionDiscoveryRejectionReason.NoNewerEvidence;
        if (match.FileCount == 0) return VersionDiscoveryRejectionReason.NoModContent;
        if (!marked && match.ItemScore < RelationshipThreshold) return VersionDiscoveryRejectionReason.BelowRelationshipThreshold;
        return VersionDiscoveryRejectionReason.None;
    }

    private static bool IsConfident(SourcePathCandidate candidate) =>
        candidate.Method is SourcePathResolutionMethod.Marker or SourcePathResolutionMethod.CatalogueFingerprint;

    private static SourcePathResolutionResult NotFound(string reason) =>
        new(SourcePathResolutionStatus.NotFound, null, 0d, [], reason);

    /// <summary>
    /// Null when the folder has no marker or an unreadable one.
    /// </summary>
    private static string? ReadMarker(string dir)
    {
        string markerPath = Path.Combine(dir, MarkerFileName);
        if (!File.Exists(markerPath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SourceIdentity>(File.ReadAllText(markerPath))?.SourceId;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// MatchedItems counts catalogue mods found by name anywhere in the folder, MatchedFiles those
    /// found at their catalogue path. Score is MatchedItems over the larger of the catalogue and
    /// the folder, so extra mods lower it; ItemScore ignores extra mods.
    /// </summary>
    private sealed record ContentMatch(int MatchedItems, int ItemCount, int MatchedFiles, int FileCount)
    {
        public double Score => Math.Max(ItemCount, FileCount) == 0 ? 0d : (double)MatchedItems / Math.Max(ItemCount, FileCount);
        public double ItemScore => ItemCount == 0 ? 0d : (double)MatchedItems / ItemCount;
        public string Evidence => $"{MatchedItems} of {ItemCount} catalogue mod(s) present, {MatchedFiles} at the same path";
    }

    private async Task<ContentMatch> MatchContentAsync(string dir, CatalogueIndex catalogue)
    {
        var modFiles = (await _fileSystemService.GetFilesAsync(dir, "*.*", SearchOption.AllDirectories))
            .Where(f => Path.GetExtension(f).ToLowerInvariant() == ".fifamod")
            .ToList();
        var names = new HashSet<string>(modFiles.Select(f => Path.GetFileNameWithoutExtension(f)), StringComparer.OrdinalIgnoreCase);
        var relativePaths = new HashSet<string>(
            modFiles.Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')),
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        var items = catalogue.Items.Where(i => !i.Separator).ToList();
        return new ContentMatch(
            items.Count(i => names.Contains(i.Name)),
            items.Count,
            items.Count(i => relativePaths.Contains(i.RelativePath.Replace('\\', '/'))),
            modFiles.Count);
    }

    internal static NamedVersionSequence? ParseVersion(string folderName)
    {
        Match match = VersionPattern.Match(folderName.Trim());
        if (!match.Success)
        {
            return null;
        }

        var numbers = new List<int>();
        foreach (string part in match.Groups["numbers"].Value.Split('.', '_'))
        {
            if (!int.TryParse(part, out int number))
            {
                return null;
            }
            numbers.Add(number);
        }

        return new NamedVersionSequence(match.Groups["family"].Value.Trim(), numbers, match.Groups["display"].Value);
    }

    /// <summary>
    /// None for different families. Numbers compare element by element, a missing one counting
    /// as 0 (so 2 equals 2.0). Distance is the difference at the first differing position.
    /// </summary>
    internal static VersionSignalComparison CompareVersions(
        NamedVersionSequence current,
        NamedVersionSequence candidate,
        out int distance)
    {
        distance = 0;
        if (!string.Equals(current.Family, candidate.Family, StringComparison.OrdinalIgnoreCase))
        {
            return VersionSignalComparison.None;
        }

        for (int i = 0; i < Math.Max(current.Numbers.Count, candidate.Numbers.Count); i++)
        {
            int a = i < current.Numbers.Count ? current.Numbers[i] : 0;
            int b = i < candidate.Numbers.Count ? candidate.Numbers[i] : 0;
            if (a != b)
            {
                distance = b - a;
                return b > a
                    ? new VersionSignalComparison(1d, false, $"{candidate.Display} is newer than {current.Display}")
                    : new VersionSignalComparison(0d, true, $"{candidate.Display} is older than {current.Display}");
            }
        }

        return new VersionSignalComparison(0d, false, $"{candidate.Display} is the same version as {current.Display}");
    }
}
