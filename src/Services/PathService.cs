/*
 * Resolves and prepares the on-disk workspace for one game. Every per-game folder sits under the
 * user data root in games/<FmmKey>, while logs go to one shared folder beside them. The
 * constructor creates the log, presets, catalogues, profiles and settings folders. It then copies
 * that game's bundled profile templates into the profiles folder without replacing files already
 * there. The other members only compute paths, and GetRelativePathForLogging shortens a path
 * against the game folder for log messages.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services
{
    public sealed class PathService : IPathService
    {
        public GameDefinition Game { get; }
        public string AppDataDir { get; }
        public string CataloguesDir => Path.Combine(AppDataDir, "catalogues");
        public string PresetsDir => Path.Combine(AppDataDir, "presets");
        /// <summary>
        /// The options, selected-mods and gameplay-cache paths are only computed; the constructor
        /// does not create these folders.
        /// </summary>
        public string OptionsDir => Path.Combine(AppDataDir, "Options");
        public string SelectedModsDir => Path.Combine(AppDataDir, "SelectedMods");
        public string SettingsDir => Path.Combine(AppDataDir, "settings");
        public string ProfilesDir => Path.Combine(AppDataDir, "profiles");
        public string LogsDir { get; }
        public string SettingsFile => Path.Combine(SettingsDir, "settings.json");
        public string GameplayCacheDir => Path.Combine(SettingsDir, "gameplay_cache");

        public PathService(ILogger<PathService> logger, GameDefinition game)
            : this(logger, game, GameRegistry.UserDataRoot, Path.Combine(AppContext.BaseDirectory, "app_data"))
        {
        }

        /// <summary>
        /// Takes the data and template roots as arguments so they can differ from the defaults the
        /// public constructor passes; in both roots the per-game folder name comes from
        /// game.FmmKey.
        /// </summary>
        internal PathService(ILogger<PathService> logger, GameDefinition game, string userDataRoot, string templatesRoot)
        {
            Game = game;
            AppDataDir = Path.Combine(userDataRoot, "games", game.FmmKey);
            // Logs stay global across games (simply a default location)
            LogsDir = Path.Combine(userDataRoot, "Logs");

            // These folders are created before seeding because SeedProfiles writes into
            // ProfilesDir; CreateDirectory leaves folders that already exist untouched.
            Directory.CreateDirectory(LogsDir);
            Directory.CreateDirectory(PresetsDir);
            Directory.CreateDirectory(CataloguesDir);
            Directory.CreateDirectory(ProfilesDir);
            Directory.CreateDirectory(SettingsDir);

            // First open of a new game: seed its workspace from the bundled per-game templates
            SeedProfiles(Path.Combine(templatesRoot, game.FmmKey, "profiles"));
            logger.LogInformation("Opened {Game} workspace at {Directory}", game.FmmKey, AppDataDir);
        }

        /// <summary>
        /// Copies one level of templates: each subfolder of templates becomes a same-named folder
        /// under ProfilesDir, and only the files directly inside it are copied. So
        /// templates/X/a.json lands at ProfilesDir/X/a.json, while deeper folders and files at the
        /// templates root are skipped. A missing templates folder means there is nothing to seed.
        /// </summary>
        private void SeedProfiles(string templates)
        {
            if (!Directory.Exists(templates)) return;
            foreach (string templateDir in Directory.EnumerateDirectories(templates))
            {
                string dir = Path.Combine(ProfilesDir, Path.GetFileName(templateDir));
                Directory.CreateDirectory(dir);
                foreach (string templateFile in Directory.EnumerateFiles(templateDir))
                {
                    string dest = Path.Combine(dir, Path.GetFileName(templateFile));
                    // Existing files are never replaced, so edits to a seeded profile survive
                    // later openings.
                    if (!File.Exists(dest))
                    {
                        // Copying to a uniquely named temp file and then moving it keeps a
                        // half-written copy from appearing under the real name; File.Move without
                        // overwrite throws if dest appeared in the meantime.
                        string tmpDest = dest + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            File.Copy(templateFile, tmpDest);
                            File.Move(tmpDest, dest);
                        }
                        catch (IOException) when (File.Exists(dest))
                        {
                            // dest now exists — a concurrent seeder won; move refused, treat as success
                        }
                        finally
                        {
                            // Removes the temp file when the copy or move failed; after a
                            // successful move the temp name no longer exists and the delete does
                            // nothing.
                            File.Delete(tmpDest);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a full path into a path relative to the application data directory
        /// for safer and tidier logging (e.g. "catalogues/myModList.yaml").
        /// </summary>
        public string GetRelativePathForLogging(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return fullPath;
            try
            {
                // With AppDataDir at root/games/key, the path root/games/key/presets/a.json gives
                // presets/a.json with the platform separator; a path outside that folder comes
                // back with leading .. segments.
                return Path.GetRelativePath(AppDataDir, fullPath);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException)
            {
                return fullPath;
            }
        }
    }
}
