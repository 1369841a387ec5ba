using FCModHub.Models;

namespace FCModHub.Services;

/// <summary>
/// Catalogue and squad paths are relative with '/' separators, and the staged tree keeps the
/// source tree's layout, so both resolve the same way under whichever root serves the profile.
/// </summary>
public class ModStorageService : IModStorageService
{
    private readonly IPathService _pathService;
    private readonly IFileSystemService _fileSystemService;

    public ModStorageService(IPathService pathService, IFileSystemService fileSystemService)
    {
        _pathService = pathService;
        _fileSystemService = fileSystemService;
    }

    /// <summary>
    /// A profile with a staged folder name (Path) is served from the staged tree; otherwise from
    /// its SourcePath. Null when neither is set, which callers read as "needs configuration".
    /// </summary>
    public ModContentRoot? ResolveContentRoot(Profile profile)
    {
        if (!string.IsNullOrWhiteSpace(profile.Path))
        {
            return new ModContentRoot(ModContentRootKind.Staged, GetStagedRoot(profile));
        }

        return string.IsNullOrWhiteSpace(profile.SourcePath)
            ? null
            : new ModContentRoot(ModContentRootKind.Source, profile.SourcePath);
    }

    /// <summary>
    /// OptionsDir/&lt;sanitized Path, or Creator when Path is blank&gt;, the folder that a profile
    /// reset deletes.
    /// </summary>
    public string GetStagedRoot(Profile profile)
    {
        string folderName = string.IsNullOrWhiteSpace(profile.Path) ? profile.Creator : profile.Path;
        return Path.Combine(_pathService.OptionsDir, _fileSystemService.SanitizeFolderName(folderName));
    }

    /// <summary>
    /// Empty when the profile has no content root.
    /// </summary>
    public string ResolveModPath(Profile profile, CatalogueItem item)
    {
        ModContentRoot? contentRoot = ResolveContentRoot(profile);
        return contentRoot == null ? string.Empty : ResolveModPath(contentRoot, item);
    }

    /// <summary>
    /// Empty for an item without a relative path.
    /// </summary>
    public string ResolveModPath(ModContentRoot contentRoot, CatalogueItem item) =>
        ResolveRelative(contentRoot.Path, item.RelativePath);

    /// <summary>
    /// Empty when the profile has no content root or the squad file has no path.
    /// </summary>
    public string ResolveSquadFilePath(Profile profile, SquadFile squadFile)
    {
        ModContentRoot? contentRoot = ResolveContentRoot(profile);
        return contentRoot == null ? string.Empty : ResolveRelative(contentRoot.Path, squadFile.Path);
    }

    private static string ResolveRelative(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return string.Empty;
        }

        return Path.Combine(
            root,
            relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
    }
}
