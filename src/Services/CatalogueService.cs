using System.Text.Json;
using FCModHub.Models;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services;

/// <summary>
/// Writes a profile's catalogue as a JSON list of <see cref="CatalogueItem"/> under the catalogues
/// folder. The same file is read by ProfileService as a list of ModOption, so the property names
/// are the default System.Text.Json ones.
/// </summary>
public class CatalogueService : ICatalogueService
{
    private readonly ILogger<CatalogueService> _logger;
    private readonly IPathService _pathService;
    private readonly IFileSystemService _fileSystemService;

    public CatalogueService(
        ILogger<CatalogueService> logger,
        IPathService pathService,
        IFileSystemService fileSystemService)
    {
        _logger = logger;
        _pathService = pathService;
        _fileSystemService = fileSystemService;
    }

    /// <summary>
    /// Lists every .fifamod file below profile.SourcePath. A profile without a catalogue name gets
    /// "&lt;sanitized profile name&gt;.json", and CataloguePath is set from the name the same way
    /// LoadAvailableProfilesAsync sets it, so the saved profile finds the file on its next load.
    /// </summary>
    public async Task<int> GenerateCatalogueAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        string sourceDir = profile.SourcePath;
        if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir))
        {
            throw new DirectoryNotFoundException($"Source folder not found: {sourceDir}");
        }

        var files = await _fileSystemService.GetFilesAsync(sourceDir, "*.*", SearchOption.AllDirectories);
        cancellationToken.ThrowIfCancellationRequested();

        // Sorted by relative path so the same tree always gives the same file.
        List<CatalogueItem> items = files
            .Where(f => Path.GetExtension(f).ToLowerInvariant() == ".fifamod")
            .Select(f => new CatalogueItem
            {
                Name = Path.GetFileNameWithoutExtension(f),
                RelativePath = Path.GetRelativePath(sourceDir, f).Replace('\\', '/'),
                Category = BuildCategory(sourceDir, Path.GetDirectoryName(f)),
            })
            .OrderBy(i => i.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (string.IsNullOrWhiteSpace(profile.Catalogue))
        {
            profile.Catalogue = _fileSystemService.SanitizeFolderName(profile.Name) + ".json";
        }
        profile.CataloguePath = Path.Combine(_pathService.CataloguesDir, profile.Catalogue);

        Directory.CreateDirectory(Path.GetDirectoryName(profile.CataloguePath)!);
        // Written to a temp file and moved into place, so readers never see a half-written list.
        string temporaryFile = profile.CataloguePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            string json = JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(temporaryFile, json, cancellationToken);
            File.Move(temporaryFile, profile.CataloguePath, true);
        }
        finally
        {
            File.Delete(temporaryFile);
        }

        _logger.LogInformation(
            "Wrote catalogue {CataloguePath} with {ItemCount} item(s) for profile {ProfileName}",
            _pathService.GetRelativePathForLogging(profile.CataloguePath),
            items.Count,
            profile.Name);

        return items.Count;
    }

    public async Task<CatalogueIndex> GetIndexAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        string cataloguePath = !string.IsNullOrWhiteSpace(profile.CataloguePath)
            ? profile.CataloguePath
            : string.IsNullOrWhiteSpace(profile.Catalogue)
                ? string.Empty
                : Path.Combine(_pathService.CataloguesDir, profile.Catalogue);

        if (string.IsNullOrEmpty(cataloguePath) || !File.Exists(cataloguePath))
        {
            return CatalogueIndex.Empty;
        }

        try
        {
            string json = await File.ReadAllTextAsync(cataloguePath, cancellationToken);
            List<CatalogueItem>? items = JsonSerializer.Deserialize<List<CatalogueItem>>(json);
            return items == null ? CatalogueIndex.Empty : new CatalogueIndex(items);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                ex,
                "Could not read catalogue {CataloguePath} for profile {ProfileName}",
                _pathService.GetRelativePathForLogging(cataloguePath),
                profile.Name);
            return CatalogueIndex.Empty;
        }
    }

    /// <summary>
    /// As in SquadFileService: the file's folder relative to sourceDir with '/' separators, and
    /// the source folder's own name for files directly in it.
    /// </summary>
    private static string BuildCategory(string sourceDir, string? fileDirectory)
    {
        if (fileDirectory == null)
        {
            return string.Empty;
        }

        string category = Path.GetRelativePath(sourceDir, fileDirectory).Replace(Path.DirectorySeparatorChar, '/');
        return category == "."
            ? Path.GetFileName(sourceDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            : category;
    }
}
