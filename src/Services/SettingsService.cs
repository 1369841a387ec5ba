/*
 * Loads and saves application settings as indented JSON at the path the path service supplies, and
 * keeps the current settings in memory. Loading falls back to fresh defaults when the file is
 * missing, deserializes to null or holds invalid JSON, and then writes those defaults back. Other
 * load failures use defaults without saving. Every save first turns experimental flags off unless
 * the release policy allows them. It then writes a uniquely named temporary file and moves it over
 * the settings file, one save at a time through a single-slot semaphore.
 */
using FCModHub.Models;
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services
{
    public class SettingsService : ISettingsService
    {
        private readonly ILogger<SettingsService> _logger;
        private readonly IPathService _pathService;
        /// <summary>
        /// LoadSettingsAsync replaces this object instead of changing it, so a reference taken from
        /// Settings before a load keeps pointing to the old instance.
        /// </summary>
        private AppSettings _settings;
        public AppSettings Settings => _settings ??= new AppSettings();
        /// <summary>
        /// Lets only one save run at a time, from the policy check through the final move.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _saveLock = new(1, 1);

        public SettingsService(ILogger<SettingsService> logger, IPathService pathService)
        {
            _logger = logger;
            _pathService = pathService;
            // These are plain defaults; the default temp and squad paths are only filled in by
            // LoadSettingsAsync.
            _settings = new AppSettings();
        }

        public async System.Threading.Tasks.Task LoadSettingsAsync()
        {
            var settingsFilePath = _pathService.SettingsFile;

            try
            {
                if (File.Exists(settingsFilePath))
                {
                    var json = await File.ReadAllTextAsync(settingsFilePath);
                    var loadedSettings = JsonSerializer.Deserialize<AppSettings>(json);
                    if (loadedSettings != null)
                    {
                        _settings = loadedSettings;
                        // Clears disallowed experimental flags in memory right after loading, not
                        // only at the next save.
                        ApplyReleasePolicy();
                        InitializeDefaultPathsIfEmpty();
                    }
                    else
                    {
                        _logger.LogWarning("Deserialized settings are null. Using default settings.");
                        _settings = new AppSettings();
                        InitializeDefaultPaths();
                        // Writes the defaults back so the next load finds valid content.
                        await SaveSettingsAsync();
                    }
                }
                else
                {
                    _logger.LogInformation("Settings file not found. Creating default settings file.");
                    _settings = new AppSettings();
                    InitializeDefaultPaths();
                    await SaveSettingsAsync();
                }
            }
            catch (JsonException jsonEx)
            {
                _logger.LogError(jsonEx, "Error decoding JSON from settings file. Using default settings.");
                _settings = new AppSettings();
                InitializeDefaultPaths();
                await SaveSettingsAsync();
            }
            catch (Exception ex)
            {
                // I/O and other failures fall back to defaults but do not save, so the file on
                // disk stays unchanged.
                _logger.LogError(ex, "An unexpected error occurred while loading settings. Using default settings.");
                _settings = new AppSettings();
                InitializeDefaultPaths();
            }
        }

        public async System.Threading.Tasks.Task SaveSettingsAsync()
        {
            // The success flag is dropped here; callers that need it use TrySaveSettingsAsync.
            await TrySaveSettingsAsync();
        }

        public async System.Threading.Tasks.Task<bool> TrySaveSettingsAsync()
        {
            await _saveLock.WaitAsync();
            string temporaryFile = null;

            try
            {
                ApplyReleasePolicy();
                var settingsFilePath = _pathService.SettingsFile;
                Directory.CreateDirectory(Path.GetDirectoryName(settingsFilePath));
                // The GUID suffix keeps temporary files from different saves apart, and the file
                // sits in the same folder as the target.
                temporaryFile = settingsFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";

                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(_settings ?? new AppSettings(), options);
                await File.WriteAllTextAsync(temporaryFile, json);
                // Because the file is written out first and then moved with overwrite, a failed
                // write leaves the previous settings file intact.
                File.Move(temporaryFile, settingsFilePath, true);
                temporaryFile = null;
                _logger.LogInformation("Settings saved successfully.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving settings to file.");
                return false;
            }
            finally
            {
                // The path is still set only when a failure happened after it was chosen. Deletion
                // errors are swallowed so the semaphore is always released.
                if (temporaryFile != null)
                {
                    try { File.Delete(temporaryFile); } catch { }
                }
                _saveLock.Release();
            }
        }

        private void InitializeDefaultPaths()
        {
            // The game folder has no default and is left empty.
            _settings.FcGameFolderPath = string.Empty;
            _settings.FcTempFolderPath = _pathService.Game.DefaultTempPath;
            _settings.SquadFileLocationPath = _pathService.Game.DefaultSquadPath;
        }

        private void InitializeDefaultPathsIfEmpty()
        {
            // Paths go through migration before the emptiness checks, so an empty migration result
            // also falls back to the default.
            _settings.FcTempFolderPath = _pathService.Game.MigrateDefaultPath(_settings.FcTempFolderPath);
            _settings.SquadFileLocationPath = _pathService.Game.MigrateDefaultPath(_settings.SquadFileLocationPath, true);

            if (string.IsNullOrEmpty(_settings.FcTempFolderPath))
            {
                _settings.FcTempFolderPath = _pathService.Game.DefaultTempPath;
            }
            if (string.IsNullOrEmpty(_settings.SquadFileLocationPath))
            {
                _settings.SquadFileLocationPath = _pathService.Game.DefaultSquadPath;
            }
        }

        private void ApplyReleasePolicy()
        {
            // If the policy allows experimental features, the flags are left as stored.
            if (ReleasePolicy.ExperimentalFeaturesAvailable)
            {
                return;
            }

            _settings.Experimental.Enabled = false;
            _settings.Experimental.GameplayBuilderEnabled = false;
        }
    }
}
