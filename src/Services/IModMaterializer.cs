namespace FCModHub.Services;

/// <summary>
/// Materializes one immutable content-addressed catalogue entry at a safe
/// destination path. It never changes Profile or FMM state.
/// </summary>
public interface IModMaterializer
{
    /// <summary>
    /// Places the catalogue entry at sourcePath at destinationPath; the result reports the outcome.
    /// </summary>
    Task<MaterializationResult> MaterializeAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken = default);
}
