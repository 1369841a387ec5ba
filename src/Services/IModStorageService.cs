using FCModHub.Models;

namespace FCModHub.Services;

/// <summary>
/// Resolves deterministic catalogue-file paths under either a Source or Staged
/// content root while preserving the existing receipt and staging contracts.
/// </summary>
public interface IModStorageService
{
    /// <summary>
    /// Chooses between the Source and Staged roots for this profile.
    /// </summary>
    ModContentRoot? ResolveContentRoot(Profile profile);

    string GetStagedRoot(Profile profile);

    string ResolveModPath(Profile profile, CatalogueItem item);

    /// <summary>
    /// Overload for callers that already hold a resolved content root.
    /// </summary>
    string ResolveModPath(ModContentRoot contentRoot, CatalogueItem item);

    string ResolveSquadFilePath(Profile profile, SquadFile squadFile);
}
