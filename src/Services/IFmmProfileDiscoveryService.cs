namespace FCModHub.Services;

/// <summary>
/// Native replacement for the registered Find Profiles automation.
/// </summary>
public interface IFmmProfileDiscoveryService
{
    /// <summary>
    /// Caching is opt-in: useCache defaults to false and must be passed explicitly.
    /// </summary>
    Task<FmmProfileDiscoveryResult> DiscoverProfilesAsync(
        string fmmExecutablePath,
        CancellationToken cancellationToken = default,
        bool useCache = false);
}
