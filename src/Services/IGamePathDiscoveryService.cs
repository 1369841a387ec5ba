namespace FCModHub.Services;

/// <summary>
/// Discovers local game and FMM paths without executing FMM commands.
/// </summary>
public interface IGamePathDiscoveryService
{
    /// <summary>
    /// Each lookup may return null, so callers must handle a missing path.
    /// </summary>
    string? TryGetGameFolderPath();
    string? TryGetFmmExecutablePath();
    string? TryGetFmmFolderPath();
    string? TryGetLiveEditorExecutablePath();
    string? TryGetLiveEditorDataFolderPath();
}
