/*
 * Contract for driving the FMM executable: applying mods to a named profile for a game key,
 * clearing mods across FMM, or clearing one profile's applied mods, each reporting string
 * progress.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FCModHub.Services
{
    public interface IFmmService
    {
        Task<bool> ApplyModsAsync(
            string fmmExecutablePath,
            IEnumerable<ModToApplyInfo> modsToApply,
            string targetProfileName,
            string gameKey,
            IProgress<string> progressReporter,
            CancellationToken cancellationToken);

        /// <summary>
        /// launchFmmAfterClear defaults to true, so callers must pass false to skip the launch;
        /// deleteModFiles chooses whether mod files are removed as well.
        /// </summary>
        Task<bool> ClearModsAsync(
            string fmmExecutablePath,
            bool deleteModFiles,
            IProgress<string> progressReporter,
            CancellationToken cancellationToken,
            bool launchFmmAfterClear = true);

        Task<bool> ClearAppliedModsForProfileAsync(
            string fmmExecutablePath,
            string targetProfileName,
            string gameKey,
            IProgress<string> progressReporter,
            CancellationToken cancellationToken);
    }
}
