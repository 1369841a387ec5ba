/*
 * These tests copy the stub FMM install into a fresh temp directory and run FmmService over a real
 * ModMaterializer and FmmModLibraryService. Apply and clear calls are checked by reading FIFA Mod
 * Manager.json and the Mods/FC27 library folder. Preset() writes three entries, two mods and a
 * separator, whose sources sit in a catalogue folder outside the install. The profile discovery
 * service and the materializer are also exercised directly against the same copy. Link mode is
 * switched through the shared SettingsService, which the materializer reads.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using FCModHub.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace FCModHub.Tests;

/// <summary>
/// FmmService with the real materializer and library service against a temp copy of stubs/fmm.
/// Each apply or clear waits FmmService's own 2 s after closing FMM.
/// </summary>
public sealed class FmmHostTests : IDisposable
{
    /// <summary>
    /// A unique directory per test instance keeps parallel runs from sharing an install.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("fmmhost-").FullName;
    private readonly string _exe;
    private readonly string _json;
    private readonly string _library;
    private readonly SettingsService _settings;
    private readonly FmmService _fmm;
    /// <summary>
    /// Progress is built without a handler, so progress reports go nowhere.
    /// </summary>
    private readonly IProgress<string> _progress = new Progress<string>();

    public FmmHostTests()
    {
        string install = Path.Combine(_root, "fmm");
        CopyDirectory(StubInstall(), install);
        _exe = Path.Combine(install, "FIFA Mod Manager.exe");
        _json = Path.Combine(install, "FIFA Mod Manager.json");
        _library = Path.Combine(install, "Mods", "FC27");
        // The settings data folder lives under the temp root; the "none" template folder is never
        // created.
        _settings = new SettingsService(NullLogger<SettingsService>.Instance, new PathService(
            NullLogger<PathService>.Instance, GameRegistry.Default, Path.Combine(_root, "data"), Path.Combine(_root, "none")));
        _fmm = new FmmService(NullLogger<FmmService>.Instance,
            new ModMaterializer(NullLogger<ModMaterializer>.Instance, _settings),
            new FmmModLibraryService(NullLogger<FmmModLibraryService>.Instance));
    }

    /// <summary>
    /// A recursive delete removes the copied install, the library and the catalogue sources
    /// together.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ApplyModsAsync_WritesTheProfileAndCopiesModsIntoTheLibrary()
    {
        Assert.True(await _fmm.ApplyModsAsync(_exe, Preset(), "Career Mode", "FC27", _progress, default));

        var fmm = JsonNode.Parse(File.ReadAllText(_json))!;
        // The separator is written with an empty ModFilePath, IsEnabled false and its label
        // trimmed from " Gameplay " to "Gameplay". The disabled mod is still listed. Career Mode
        // is entry 1 of the FC27 profiles.
        Assert.Equal("""[{"ModFilePath":"Kits.fifamod","IsEnabled":true},{"ModFilePath":"","IsEnabled":false,"SeparatorLabel":"Gameplay"},{"ModFilePath":"Gameplay.fifamod","IsEnabled":false}]""",
            fmm["Profiles"]!["FC27"]![1]!["AppliedMods"]!.ToJsonString());
        // Entry 0, the Default profile, is left with no applied mods.
        Assert.Empty(fmm["Profiles"]!["FC27"]![0]!["AppliedMods"]!.AsArray());
        Assert.Equal("Career Mode", (string?)fmm["LastUsedProfileName"]!["FC27"]);
        // With linking off, the library holds file copies carrying the sources' contents.
        Assert.Equal("kits", File.ReadAllText(Path.Combine(_library, "Kits.fifamod")));
        Assert.Equal("gameplay", File.ReadAllText(Path.Combine(_library, "Gameplay.fifamod")));
    }

    [Fact]
    public async Task ClearCalls_EmptyTheProfile_AndClearModsDeletesLinkedFilesButNotTheirSources()
    {
        // With linking on, library entries are links to the catalogue sources rather than copies.
        _settings.Settings.LinkModsIntoFmm = true;
        var preset = Preset();
        Assert.True(await _fmm.ApplyModsAsync(_exe, preset, "Career Mode", "FC27", _progress, default));

        // Clearing one profile empties its AppliedMods but leaves both mod files in the library.
        Assert.True(await _fmm.ClearAppliedModsForProfileAsync(_exe, "Career Mode", "FC27", _progress, default));
        Assert.Empty(JsonNode.Parse(File.ReadAllText(_json))!["Profiles"]!["FC27"]![1]!["AppliedMods"]!.AsArray());
        Assert.Equal(2, Directory.GetFiles(_library, "*.fifamod").Length);

        // Clearing the mods deletes the library entries, yet the source still reads "kits", so
        // only the link went.
        Assert.True(await _fmm.ClearModsAsync(_exe, true, _progress, default, launchFmmAfterClear: false));
        Assert.Empty(Directory.GetFiles(_library, "*.fifamod"));
        Assert.Equal("kits", File.ReadAllText(preset[0].SourcePath));
    }

    [Fact]
    public async Task DiscoverProfilesAsync_ListsThisGamesProfiles_AndReusesTheLastResultOnlyWhenAsked()
    {
        var discovery = new FmmProfileDiscoveryService(NullLogger<FmmProfileDiscoveryService>.Instance);
        // The stub's JSON lists Default and Career Mode under FC27 and names Default as last used.
        var result = await discovery.DiscoverProfilesAsync(_exe);
        Assert.True(result.IsOk);
        Assert.Equal(["Default", "Career Mode"], result.ProfileNames);
        Assert.Equal(("Default", "FC27"), (result.LastUsedProfileName, result.GameKey));

        // The rewrite has a blank-named profile and no LastUsedProfileName, to show what a fresh
        // read does with each.
        File.WriteAllText(_json, """{"Profiles":{"FC27":[{"Name":" "},{"Name":"New"}]}}""");
        // With useCache the earlier result object comes back untouched, without rereading the
        // changed file.
        Assert.Same(result, await discovery.DiscoverProfilesAsync(_exe, useCache: true));
        var fresh = await discovery.DiscoverProfilesAsync(_exe);
        // The blank name is dropped, and a missing last-used entry reads as an empty string.
        Assert.Equal(["New"], fresh.ProfileNames);
        Assert.Equal(string.Empty, fresh.LastUsedProfileName);
    }

    [Theory]
    [InlineData(FmmProfileDiscoveryStatus.JsonNotFound)]
    [InlineData(FmmProfileDiscoveryStatus.JsonUnreadable)]
    [InlineData(FmmProfileDiscoveryStatus.ExecutableNotFound)]
    public async Task BrokenInstall_FailsDiscoveryAndApply(FmmProfileDiscoveryStatus expected)
    {
        // Each case breaks the install in a single way: JSON deleted, JSON truncated to "{", or
        // executable deleted.
        if (expected == FmmProfileDiscoveryStatus.JsonNotFound) File.Delete(_json);
        if (expected == FmmProfileDiscoveryStatus.JsonUnreadable) File.WriteAllText(_json, "{");
        if (expected == FmmProfileDiscoveryStatus.ExecutableNotFound) File.Delete(_exe);

        var result = await new FmmProfileDiscoveryService(NullLogger<FmmProfileDiscoveryService>.Instance)
            .DiscoverProfilesAsync(_exe);
        Assert.Equal(expected, result.Status);
        Assert.Empty(result.ProfileNames);
        // Apply must also fail on a broken install and leave the library without mod files.
        Assert.False(await _fmm.ApplyModsAsync(_exe, Preset(), "Default", "FC27", _progress, default));
        Assert.Empty(Directory.GetFiles(_library, "*.fifamod"));
    }

    /// <summary>An old file or a link to the entry at the destination is replaced, never written through.</summary>
    [Theory]
    [InlineData(false, false, MaterializationStrategy.Copy)]
    [InlineData(false, true, MaterializationStrategy.Copy)]
    [InlineData(true, false, MaterializationStrategy.HardLink)]
    [InlineData(true, true, MaterializationStrategy.AlreadyLinked)]
    public async Task MaterializeAsync_PlacesTheEntryPerTheLinkSetting(bool linkMods, bool destinationIsSymlink, MaterializationStrategy expected)
    {
        // Link off gives a Copy even over a symlink; link on gives a HardLink over a plain file,
        // and AlreadyLinked when the destination is a symlink to the source.
        _settings.Settings.LinkModsIntoFmm = linkMods;
        string source = Source("entry", "new");
        string destination = Path.Combine(_library, "Kits.fifamod");
        // The destination is either a symlink to the source or a stale file whose "old" content
        // must not survive.
        if (destinationIsSymlink) File.CreateSymbolicLink(destination, source);
        else File.WriteAllText(destination, "old");

        var result = await new ModMaterializer(NullLogger<ModMaterializer>.Instance, _settings)
            .MaterializeAsync(source, destination);

        // Bytes is 3, the length of "new".
        Assert.Equal((true, expected, 3L), (result.Succeeded, result.Strategy, result.Bytes));
        Assert.Equal(("new", "new"), (File.ReadAllText(destination), File.ReadAllText(source)));
        // The library's file count stays at two, so placing the entry adds no stray file beside
        // it.
        Assert.Equal(2, Directory.GetFiles(_library).Length);
    }

    [Fact]
    public async Task MaterializeAsync_MissingSource_ReportsFailureInsteadOfThrowing() =>
        Assert.False((await new ModMaterializer(NullLogger<ModMaterializer>.Instance, _settings)
            .MaterializeAsync(Path.Combine(_root, "gone"), Path.Combine(_library, "Kits.fifamod"))).Succeeded);

    /// <summary>
    /// Each call rewrites the source files at the same catalogue paths, so every test starts from
    /// known contents.
    /// </summary>
    private List<ModToApplyInfo> Preset() =>
    [
        new() { SourcePath = Source("kits", "kits"), FileNameInFmm = "Kits.fifamod" },
        new() { IsSeparator = true, SeparatorLabel = " Gameplay " },
        new() { SourcePath = Source("gameplay", "gameplay"), FileNameInFmm = "Gameplay.fifamod", IsEnabled = false },
    ];

    private string Source(string name, string content)
    {
        string path = Path.Combine(_root, "catalogue", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Directories are created first so every file's parent exists before File.Copy runs.
    /// </summary>
    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)));
    }

    /// <summary>stubs/fmm beside FCModHub.sln, found from the test assembly or, with a private artifacts path, this file.</summary>
    private static string StubInstall([CallerFilePath] string thisFile = "")
    {
        // The search climbs from the build output first, then from this source file's folder, and
        // takes the first directory holding FCModHub.sln.
        foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(thisFile)! })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "FCModHub.sln")))
                    return Path.Combine(dir.FullName, "stubs", "fmm");
        throw new DirectoryNotFoundException("stubs/fmm was not found above the test assembly.");
    }
}
