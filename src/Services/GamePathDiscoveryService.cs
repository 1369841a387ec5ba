/*
 * Locates the game folder, the mod manager (Fmm members) and the live editor launcher and data
 * folders by reading the Windows registry. Off Windows, or when nothing checks out, each lookup
 * returns null. Each probe reads a registry value and turns it into a full path. It accepts the
 * path only if the expected file or folder exists, and it logs stale values and exceptions instead
 * of throwing. The Fmm folder comes from the detected executable, and the launcher path comes from
 * the detected install folder.
 */
using System.Diagnostics.CodeAnalysis;
using FCModHub.Models;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services;

/// <summary>
/// Every registry-reading path checks OperatingSystem.IsWindows first, either directly or through
/// TryGetFmmExecutablePath or TryGetLiveEditorFolder, which the analyzer cannot trace.
/// </summary>
[SuppressMessage("Interoperability", "CA1416:This call site is reachable on all platforms", Justification = "Registry discovery is Windows-only and guarded at runtime.")]
public class GamePathDiscoveryService : IGamePathDiscoveryService
{
    private const string LiveEditorExeName = "Launcher.exe";
    private const string InstallDirValueName = "Install Dir";
    private const string FmmDefaultIconKey = @"FIFAModManager.fifamod\DefaultIcon";
    /// <summary>
    /// Value names are tried in array order, so "Install Dir" takes precedence over "Dir" when both
    /// point at existing folders.
    /// </summary>
    private static readonly string[] LiveEditorInstallDirValueNames = ["Install Dir", "Dir"];
    private static readonly string[] LiveEditorDataDirValueNames = ["Data Dir"];

    private readonly ILogger<GamePathDiscoveryService> _logger;
    private readonly GameDefinition _game;

    public GamePathDiscoveryService(ILogger<GamePathDiscoveryService> logger, GameDefinition? game = null)
    {
        // With no game given, lookups use GameRegistry.Default's keys and executable name.
        _game = game ?? GameRegistry.Default;
        _logger = logger;
    }

    public string? TryGetGameFolderPath()
    {
        if (!OperatingSystem.IsWindows())
        {
            _logger.LogWarning("Game registry discovery is only supported on Windows.");
            return null;
        }

        // Keys are tried in order, and the first whose install dir contains the executable wins. A
        // failing key is logged and the loop moves on to the next one.
        foreach (var registryKey in _game.RegistryKeys)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKey);
                // A missing key, a non-string value or a blank string all skip to the next key.
                if (key?.GetValue(InstallDirValueName) is not string installDir || string.IsNullOrWhiteSpace(installDir))
                    continue;

                // GetFullPath can throw on malformed registry text; the catch below turns that
                // into a logged skip.
                var candidate = Path.GetFullPath(installDir);
                var executablePath = Path.Combine(candidate, _game.ExecutableName);
                if (File.Exists(executablePath))
                {
                    _logger.LogInformation("Detected game folder from registry: {GameFolder}", candidate);
                    return candidate;
                }

                _logger.LogWarning("Game registry install dir is stale or invalid: {GameFolder}", candidate);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Game registry probe failed for {RegistryKey}", registryKey);
            }
        }

        _logger.LogWarning("Game folder was not detected from registry.");
        return null;
    }

    public string? TryGetFmmExecutablePath()
    {
        if (!OperatingSystem.IsWindows())
        {
            _logger.LogWarning("FIFA Mod Manager registry discovery is only supported on Windows.");
            return null;
        }

        try
        {
            // GetValue(null) reads the key's default (unnamed) value, which holds the icon path.
            using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(FmmDefaultIconKey);
            if (key?.GetValue(null) is not string rawIconPath || string.IsNullOrWhiteSpace(rawIconPath))
            {
                _logger.LogWarning("FIFA Mod Manager DefaultIcon registry value was empty.");
                return null;
            }

            // The icon value may carry quotes and an icon index, so it is reduced to a bare
            // executable path before the existence check.
            var executablePath = ParseDefaultIconExecutablePath(rawIconPath);
            if (File.Exists(executablePath))
            {
                _logger.LogInformation("Detected FIFA Mod Manager executable from registry: {ExecutablePath}", executablePath);
                return executablePath;
            }

            _logger.LogWarning("FIFA Mod Manager registry executable is stale or invalid: {ExecutablePath}", executablePath);
            return null;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "FIFA Mod Manager registry probe failed.");
            return null;
        }
    }

    public string? TryGetLiveEditorExecutablePath()
    {
        // folderKind only labels log messages; the value names decide which registry entries are
        // read.
        var installDir = TryGetLiveEditorFolder(LiveEditorInstallDirValueNames, "install");
        if (string.IsNullOrWhiteSpace(installDir))
            return null;

        var launcherPath = Path.Combine(installDir, LiveEditorExeName);
        if (File.Exists(launcherPath))
        {
            _logger.LogInformation("Detected Live Editor executable from registry: {ExecutablePath}", launcherPath);
            return launcherPath;
        }

        _logger.LogWarning("Live Editor registry install dir has no launcher: {InstallDir}", installDir);
        return null;
    }

    public string? TryGetLiveEditorDataFolderPath()
        => TryGetLiveEditorFolder(LiveEditorDataDirValueNames, "data");

    private string? TryGetLiveEditorFolder(string[] valueNames, string folderKind)
    {
        if (!OperatingSystem.IsWindows())
        {
            _logger.LogWarning("Live Editor registry discovery is only supported on Windows.");
            return null;
        }

        foreach (var registryKey in _game.LiveEditorRegistryKeys)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKey);
                if (key is null)
                    continue;

                // For each key, each value name is tried in order; a stale folder logs a warning
                // and the next value name is tried.
                foreach (var valueName in valueNames)
                {
                    if (key.GetValue(valueName) is not string folder || string.IsNullOrWhiteSpace(folder))
                        continue;

                    var fullPath = Path.GetFullPath(folder);
                    // The first existing directory is returned without an information log, unlike
                    // the other detection methods.
                    if (Directory.Exists(fullPath))
                        return fullPath;

                    _logger.LogWarning("Live Editor registry {FolderKind} dir is stale or invalid: {Folder}", folderKind, fullPath);
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Live Editor registry probe failed for {RegistryKey}", registryKey);
            }
        }

        _logger.LogWarning("Live Editor {FolderKind} folder was not detected from registry.", folderKind);
        return null;
    }

    public string? TryGetFmmFolderPath()
    {
        var executablePath = TryGetFmmExecutablePath();
        // The folder is the executable's parent directory, so it is null whenever executable
        // detection fails.
        return string.IsNullOrWhiteSpace(executablePath) ? null : Path.GetDirectoryName(executablePath);
    }

    /// <summary>
    /// For example, "\"X:\Tool\app.exe\",0" yields X:\Tool\app.exe from the quoted branch, and
    /// "X:\Tool\app.exe,0" yields the same path through the regex.
    /// </summary>
    private static string ParseDefaultIconExecutablePath(string rawIconPath)
    {
        var trimmed = rawIconPath.Trim();
        if (trimmed.StartsWith('"'))
        {
            var closingQuoteIndex = trimmed.IndexOf('"', 1);
            // An index above 1 guarantees a non-empty quoted path. An empty pair of quotes, or a
            // missing closing quote (index -1), falls through to the general case.
            if (closingQuoteIndex > 1)
                return trimmed[1..closingQuoteIndex];
        }

        // The code trims quote characters from both ends, then removes a trailing ",digits" icon
        // index.
        return System.Text.RegularExpressions.Regex.Replace(trimmed.Trim('"'), @",\d+$", string.Empty);
    }
}
