using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FCModHub.Models;

namespace FCModHub.Services
{
    /// <summary>
    /// Holds the loaded profiles and refreshes their catalogues from source files, one at a time or
    /// several in parallel.
    /// </summary>
    public interface IProfileService
    {
        Dictionary<string, Profile> Profiles { get; }
        Task LoadAvailableProfilesAsync();
        Task SaveProfileAsync(Profile profile);
        /// <summary>
        /// Looks a profile up by its id string rather than taking a Profile instance.
        /// </summary>
        Task<IEnumerable<ModOption>> GetModOptionsAsync(string profileId);
        Task<bool> IsProfileConfigurationRequiredAsync(Profile profile);

        /// <summary>
        /// For a profile that needs configuration: true when its saved SourcePath is an existing
        /// folder, so it can be kept without asking for a folder again.
        /// </summary>
        bool TryAutoAssignProfileOptionsFromSource(Profile profile);
        IEnumerable<Profile> GetActiveProfiles();
        IEnumerable<Profile> GetSortedProfiles();
        
        /// <summary>
        /// Refreshes a single profile by extracting its catalogue from source files
        /// </summary>
        Task<RefreshResult> RefreshProfileAsync(Profile profile, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Refreshes multiple profiles in parallel
        /// </summary>
        Task<IEnumerable<RefreshResult>> RefreshMultipleProfilesAsync(IEnumerable<Profile> profiles, IProgress<RefreshProgress>? progress = null, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Validates if a profile can be refreshed
        /// </summary>
        Task<ValidationResult> ValidateForRefreshAsync(Profile profile);
    }
}
