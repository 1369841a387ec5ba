using FCModHub.Models;

namespace FCModHub.Services
{
    /// <summary>
    /// Service for importing and exporting preset files in YAML and JSON formats
    /// </summary>
    public interface IPresetImportExportService
    {
        /// <summary>
        /// Exports a preset to a string in the specified format
        /// </summary>
        Task<string> ExportPresetToStringAsync(Preset preset, PresetExportFormat format);

        /// <summary>
        /// Exports a preset to a file in the specified format
        /// </summary>
        Task ExportPresetToFileAsync(Preset preset, string filePath, PresetExportFormat format);

        /// <summary>
        /// Exports a preset to the system clipboard in the specified format
        /// </summary>
        Task ExportPresetToClipboardAsync(Preset preset, PresetExportFormat format);

        /// <summary>
        /// Imports a preset from a string content
        /// </summary>
        Task<Preset?> ImportPresetFromStringAsync(string content, string fileName);

        /// <summary>
        /// Imports a preset from a file
        /// </summary>
        Task<Preset?> ImportPresetFromFileAsync(string filePath);

        /// <summary>
        /// Imports a preset from the system clipboard
        /// </summary>
        Task<Preset?> ImportPresetFromClipboardAsync();

        /// <summary>
        /// Validates if the content is a valid preset in any supported format
        /// </summary>
        bool IsValidPresetContent(string content, out PresetExportFormat detectedFormat);
    }
}
