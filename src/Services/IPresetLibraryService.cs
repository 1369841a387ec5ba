/*
 * Contract for the preset library: loading a preset from a path, matching it against active
 * profiles to produce mod options, listing and saving presets, and deleting or renaming a preset's
 * recipe bindings by preset name.
 */
using FCModHub.Models;

namespace FCModHub.Services
{
    public interface IPresetLibraryService
    {
        Task<Preset?> LoadPresetAsync(string presetPath, IProgress<string>? progress = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Progress and cancellation are optional here and on loading.
        /// </summary>
        Task<List<ModOption>> ProcessPresetAsync(Preset preset, Dictionary<string, Profile> activeProfiles, 
            IProgress<string>? progress = null, CancellationToken cancellationToken = default);
        Task<List<string>> GetAvailablePresetsAsync();
        
        /// <summary>
        /// Saves a preset to disk
        /// </summary>
        Task SavePresetAsync(Preset preset, string presetName, CancellationToken cancellationToken = default);

        Task DeleteRecipeBindingsAsync(string presetName, CancellationToken cancellationToken = default);

        Task RenameRecipeBindingsAsync(string oldPresetName, string newPresetName, CancellationToken cancellationToken = default);
    }
}
