/*
 * Turns presets into JSON or YAML text and back, with the two string methods at the centre. The
 * file and clipboard exports call ExportPresetToStringAsync and then write the text; the file and
 * clipboard imports read text and pass it to ImportPresetFromStringAsync. Import detects the
 * format through IsValidPresetContent, which tries JSON and then YAML and accepts only a preset
 * with a non-empty Name, then deserializes again in that format. Import returns null for invalid
 * content, a missing file or an empty clipboard, and throws for other failures. The clipboard
 * methods wrap their failures in InvalidOperationException.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FCModHub.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace FCModHub.Services
{
    /// <summary>
    /// Handles importing and exporting presets in various formats with clipboard integration
    /// </summary>
    public class PresetImportExportService : IPresetImportExportService
    {
        private readonly ILogger<PresetImportExportService> _logger;
        private readonly IClipboardService _clipboardService;
        /// <summary>
        /// Both YAML directions use camelCase keys, so a YAML export reads back through
        /// _yamlDeserializer; on import, keys that match no Preset property are ignored instead of
        /// failing.
        /// </summary>
        private readonly ISerializer _yamlSerializer;
        private readonly IDeserializer _yamlDeserializer;
        /// <summary>
        /// Case-insensitive matching lets JSON import accept both the declared property names that
        /// the JSON export writes and camelCase keys; unknown JSON members are skipped.
        /// </summary>
        private static readonly JsonSerializerOptions ImportJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip
        };

        public PresetImportExportService(ILogger<PresetImportExportService> logger, IClipboardService clipboardService)
        {
            _logger = logger;
            _clipboardService = clipboardService;

            // Initialize YAML serializer with camelCase naming convention
            _yamlSerializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

            _yamlDeserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();
        }

        /// <summary>
        /// Exports a preset to a string in the specified format
        /// </summary>
        public async Task<string> ExportPresetToStringAsync(Preset preset, PresetExportFormat format)
        {
            if (preset == null) throw new ArgumentNullException(nameof(preset));

            try
            {
                // Serialization runs on the thread pool through Task.Run. JSON export uses fresh
                // options that only add indentation, so property names keep their declared casing.
                // An unknown format throws ArgumentException inside the try, so it is logged
                // before being rethrown.
                return format switch
                {
                    PresetExportFormat.Json => await Task.Run(() => JsonSerializer.Serialize(preset, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    })),
                    PresetExportFormat.Yaml => await Task.Run(() => _yamlSerializer.Serialize(preset)),
                    _ => throw new ArgumentException($"Unsupported export format: {format}")
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting preset '{PresetName}' to {Format}", preset.Name, format);
                throw;
            }
        }

        /// <summary>
        /// Exports a preset directly to a file
        /// </summary>
        public async Task ExportPresetToFileAsync(Preset preset, string filePath, PresetExportFormat format)
        {
            if (preset == null) throw new ArgumentNullException(nameof(preset));
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("File path cannot be empty", nameof(filePath));

            try
            {
                var content = await ExportPresetToStringAsync(preset, format);
                // A failure in the string export is logged there and again here before rethrowing.
                // Encoding.UTF8 writes a byte-order mark, which the UTF-8 read in
                // ImportPresetFromFileAsync accepts.
                await File.WriteAllTextAsync(filePath, content, Encoding.UTF8);
                _logger.LogInformation("Preset '{PresetName}' exported to file: {FilePath}", preset.Name, filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting preset '{PresetName}' to file: {FilePath}", preset.Name, filePath);
                throw;
            }
        }

        /// <summary>
        /// Exports a preset to the clipboard in the specified format
        /// </summary>
        public async Task ExportPresetToClipboardAsync(Preset preset, PresetExportFormat format)
        {
            if (preset == null) throw new ArgumentNullException(nameof(preset));
            // The availability check sits outside the try, so an unavailable clipboard raises this
            // exception directly rather than the wrapped one below.
            if (!_clipboardService.IsAvailable)
                throw new InvalidOperationException("Clipboard is not available. This may happen if the application window is not fully initialized or if clipboard access is restricted.");

            try
            {
                var content = await ExportPresetToStringAsync(preset, format);
                await _clipboardService.SetTextAsync(content);
                _logger.LogInformation("Preset '{PresetName}' exported to clipboard as {Format}", preset.Name, format);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting preset '{PresetName}' to clipboard", preset.Name);
                // Wrapping gives callers one exception type for every clipboard export failure,
                // with the original kept as InnerException.
                throw new InvalidOperationException($"Failed to export preset to clipboard: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Imports a preset from a string content with automatic format detection
        /// </summary>
        public async Task<Preset?> ImportPresetFromStringAsync(string content, string fileName)
        {
            // Blank input throws here, whereas text that parses but is not a preset returns null
            // below.
            if (string.IsNullOrWhiteSpace(content))
                throw new ArgumentException("Content cannot be empty", nameof(content));

            try
            {
                // Detect format and validate content
                if (!IsValidPresetContent(content, out PresetExportFormat detectedFormat))
                {
                    _logger.LogWarning("Invalid preset content detected for file: {FileName}", fileName);
                    return null;
                }

                Preset? preset = detectedFormat switch
                {
                    PresetExportFormat.Json => await Task.Run(() => JsonSerializer.Deserialize<Preset>(content, ImportJsonOptions)),
                    PresetExportFormat.Yaml => await Task.Run(() => _yamlDeserializer.Deserialize<Preset>(content)),
                    _ => null
                };

                if (preset != null)
                {
                    _logger.LogInformation("Successfully imported preset '{PresetName}' from {Format} content",
                        preset.Name, detectedFormat);
                }

                return preset;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing preset from content: {FileName}", fileName);
                throw;
            }
        }

        /// <summary>
        /// Imports a preset from a file with automatic format detection
        /// </summary>
        public async Task<Preset?> ImportPresetFromFileAsync(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be empty", nameof(filePath));

            // A missing file gives a warning and a null result, not an exception; read or parse
            // errors after this check are logged and rethrown.
            if (!File.Exists(filePath))
            {
                _logger.LogWarning("Import file not found: {FilePath}", filePath);
                return null;
            }

            try
            {
                var content = await File.ReadAllTextAsync(filePath, Encoding.UTF8);
                var fileName = Path.GetFileName(filePath);
                return await ImportPresetFromStringAsync(content, fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing preset from file: {FilePath}", filePath);
                throw;
            }
        }

        /// <summary>
        /// Imports a preset from the clipboard with automatic format detection
        /// </summary>
        public async Task<Preset?> ImportPresetFromClipboardAsync()
        {
            if (!_clipboardService.IsAvailable)
                throw new InvalidOperationException("Clipboard is not available. This may happen if the application window is not fully initialized or if clipboard access is restricted.");

            try
            {
                var content = await _clipboardService.GetTextAsync();
                // Blank clipboard text returns null here, so it never reaches the
                // ArgumentException that ImportPresetFromStringAsync throws for blank content.
                if (string.IsNullOrWhiteSpace(content))
                {
                    _logger.LogInformation("Clipboard is empty or contains no text");
                    return null;
                }

                // Passes "clipboard" as the name shown in log messages.
                return await ImportPresetFromStringAsync(content, "clipboard");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing preset from clipboard");
                throw new InvalidOperationException($"Failed to import preset from clipboard: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Validates if content is a valid preset and detects its format
        /// </summary>
        public bool IsValidPresetContent(string content, out PresetExportFormat detectedFormat)
        {
            // detectedFormat must be assigned on every path; it stays Json whenever the method
            // returns false, so callers should read it only after a true result.
            detectedFormat = PresetExportFormat.Json; // Default

            if (string.IsNullOrWhiteSpace(content))
                return false;

            // Try JSON first
            try
            {
                // JSON goes first. Text such as {"name":"A"} matches case-insensitively and is
                // reported as Json. Text such as name: A fails with JsonException and falls
                // through to YAML, where the camelCase key maps to Name and Yaml is reported. JSON
                // that parses but has no Name also gets a YAML attempt.
                var preset = JsonSerializer.Deserialize<Preset>(content, ImportJsonOptions);
                if (preset != null && !string.IsNullOrEmpty(preset.Name))
                {
                    detectedFormat = PresetExportFormat.Json;
                    return true;
                }
            }
            catch (JsonException ex)
            {
                _logger.LogTrace(ex, "Content is not valid JSON, will try YAML.");
            }

            // Try YAML
            try
            {
                // Only JsonException and YamlException are caught, so any other exception from
                // either parser propagates to the caller.
                var preset = _yamlDeserializer.Deserialize<Preset>(content);
                if (preset != null && !string.IsNullOrEmpty(preset.Name))
                {
                    detectedFormat = PresetExportFormat.Yaml;
                    return true;
                }
            }
            catch (YamlDotNet.Core.YamlException ex)
            {
                _logger.LogTrace(ex, "Content is not valid YAML.");
            }

            // Reached when both parsers fail or neither produces a non-empty Name.
            return false;
        }
    }
}
