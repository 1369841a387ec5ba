/*
 * Derives each name, folder, file path and registry key for one FC edition from its number alone.
 * Default paths resolve against the current user's LocalApplicationData and temp folders, while
 * the internal overloads take those roots as arguments instead. IsOtherGamePath flags persisted
 * paths that name a different edition. MigrateDefaultPath swaps a path equal to an earlier default
 * location for this edition's default and returns any other path unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FCModHub;

/// <summary>
/// The game facts Essential-FMM also keeps separately. This release supports FC 27 only.
/// </summary>
public sealed record GameDefinition(int Edition)
{
    public override string ToString() => DisplayName;
    public string FmmKey => $"FC{Edition}";
    public string DisplayName => FmmKey;
    public string FolderName => $"EA SPORTS FC {Edition}";
    public string ExecutableName => FmmKey + ".exe";
    public string DefaultTempPath => TempPathFor(WindowsTempRoot);

    internal string TempPathFor(string tempRoot)
    {
        // With edition 27 and a temp root of C:\Temp\, this gives C:\Temp\EA SPORTS FC 27.
        return Path.Combine(Path.TrimEndingDirectorySeparator(tempRoot), FolderName);
    }

    public string DefaultSquadPath => Path.Combine(LocalData, FolderName, "settings");

    private static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string WindowsTempRoot => Path.GetTempPath();

    public IReadOnlyList<string> RegistryKeys => new[]
    {
        @"SOFTWARE\WOW6432Node\EA Sports\" + FolderName,
        @"SOFTWARE\EA SPORTS\" + FolderName,
    };

    public IReadOnlyList<string> LiveEditorRegistryKeys => new[]
    {
        $@"SOFTWARE\Live Editor\FC {Edition}",
        $@"SOFTWARE\WOW6432Node\Live Editor\FC {Edition}",
    };

    /// <summary>
    /// An empty or whitespace key counts as a match, and case is ignored, so "fc27" matches edition
    /// 27.
    /// </summary>
    public bool Matches(string key) =>
        string.IsNullOrWhiteSpace(key) ||
        string.Equals(key, FmmKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when a persisted path names a different FC edition.</summary>
    public bool IsOtherGamePath(string path) =>
        !string.IsNullOrWhiteSpace(path) &&
        path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).Any(segment =>
        {
            // The whole segment must match. "FC 26", "EA SPORTS FC 26" and "fc26.exe" each capture
            // 26, which differs from "27" and flags the path, while "FC27.exe" does not.
            Match match = Regex.Match(segment, @"^(?:EA SPORTS )?FC\s?(\d{2})(?:\.exe)?$",
                RegexOptions.IgnoreCase);
            return match.Success && match.Groups[1].Value != Edition.ToString();
        });

    internal string MigrateDefaultPath(string path, bool squad = false) =>
        MigrateDefaultPath(path, squad, LocalData, WindowsTempRoot);

    internal string MigrateDefaultPath(string path, bool squad, string localData, string tempRoot)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        // Trimming lets a path ending in "settings\" equal the stored default, and a path that
        // matches no old default comes back exactly as given, untrimmed.
        string trimmed = Path.TrimEndingDirectorySeparator(path);
        bool oldDefault = (squad ? OldSquadDefaults(localData) : OldTempDefaults(localData, tempRoot))
            .Any(oldDefault => string.Equals(trimmed, oldDefault, StringComparison.OrdinalIgnoreCase));
        return oldDefault
            ? squad ? Path.Combine(localData, FolderName, "settings") : TempPathFor(tempRoot)
            : path;
    }

    /// <summary>
    /// For edition 27 this yields the FC 25 and FC 26 settings folders, never the current one.
    /// </summary>
    private IEnumerable<string> OldSquadDefaults(string localData)
    {
        // FC 25 and FC 26 each wrote one year below current FC's fixed LocalAppData location.
        for (int oldEdition = 25; oldEdition < Edition; oldEdition++)
            yield return Path.Combine(localData, $"EA SPORTS FC {oldEdition}", "settings");
    }

    private IEnumerable<string> OldTempDefaults(string localData, string tempRoot)
    {
        // The unreleased native stage was LocalAppData\Temp. Released FC 25/26 candidates,
        // including one that never reached the state file, were direct %TEMP% folders.
        for (int oldEdition = 25; oldEdition <= Edition; oldEdition++)
        {
            string oldFolder = $"EA SPORTS FC {oldEdition}";
            yield return Path.Combine(localData, "Temp", oldFolder);
            // For edition 27 this makes five candidates: both locations for 25 and 26, and only
            // the LocalAppData\Temp one for 27, since the temp-root folder for 27 is the current
            // default.
            if (oldEdition < Edition)
                yield return Path.Combine(Path.TrimEndingDirectorySeparator(tempRoot), oldFolder);
        }
    }
}
