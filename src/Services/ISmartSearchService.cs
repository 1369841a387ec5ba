using System.Collections.Generic;
using System.Threading.Tasks;
using FCModHub.Models;

namespace FCModHub.Services
{
    /// <summary>
    /// Chooses search terms for a mod name against a profile's catalogue options.
    /// FindBestSearchTermAsync yields one term or null, and AnalyzeSearchTermsAsync returns the
    /// fuller result for display.
    /// </summary>
    public interface ISmartSearchService
    {
        /// <summary>
        /// Analyzes a mod name and returns the best search terms to use for finding matching options
        /// </summary>
        /// <param name="modName">The name of the mod to search for</param>
        /// <param name="availableOptions">Available mod options from the profile catalogue</param>
        /// <returns>The best search term to use, or null if no good term is found</returns>
        Task<string?> FindBestSearchTermAsync(string modName, IEnumerable<ModOption> availableOptions);
        
        /// <summary>
        /// Analyzes a mod name and returns detailed search information for UI display
        /// </summary>
        /// <param name="modName">The name of the mod to search for</param>
        /// <param name="availableOptions">Available mod options from the profile catalogue</param>
        /// <returns>Detailed search analysis results</returns>
        Task<SmartSearchResult> AnalyzeSearchTermsAsync(string modName, IEnumerable<ModOption> availableOptions);
    }
}
