using FCModHub.Models;

namespace FCModHub.Services
{
    /// <summary>
    /// Builds a profile's catalogue from its source folder and reads it back as an index.
    /// </summary>
    public interface ICatalogueService
    {
        /// <summary>
        /// Writes the catalogue file of the profile and returns how many items it holds.
        /// </summary>
        Task<int> GenerateCatalogueAsync(Profile profile, CancellationToken cancellationToken = default);

        /// <summary>
        /// A missing or unreadable catalogue gives an empty index.
        /// </summary>
        Task<CatalogueIndex> GetIndexAsync(Profile profile, CancellationToken cancellationToken = default);
    }
}
