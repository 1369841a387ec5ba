/*
 * Tests the preset library over a temp data folder: saving, listing and loading presets, and
 * ProcessPresetAsync, which resolves each option against the active modder profiles. Library
 * builds a fresh service over a fake catalogue holding the given index (empty by default) and fake
 * mod storage. ProfileWith creates a source folder with placeholder files, and Active keys the
 * profiles by name. Resolution results are checked for status, source path and the explanation
 * given when a mod is not found.
 */
using FCModHub.Models;
using FCModHub.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace FCModHub.Tests;

public sealed class PresetLibraryTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    private readonly PathService _paths;

    public PresetLibraryTests() =>
        _paths = new PathService(NullLogger<PathService>.Instance, GameRegistry.Default, _tmp.Combine("data"), _tmp.Combine("templates"));

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// A new service per call, so no state carries over between libraries.
    /// </summary>
    private PresetLibraryService Library(CatalogueIndex? index = null) =>
        new(NullLogger<PresetLibraryService>.Instance, _paths,
            new FakeCatalogueService { Index = index ?? CatalogueIndex.Empty }, new FakeModStorageService());

    /// <summary>
    /// File names may include subfolders, which are created; each file contains the text "mod".
    /// </summary>
    private Profile ProfileWith(string name, string creator, params string[] modFiles)
    {
        var source = Directory.CreateDirectory(_tmp.Combine("sources", name)).FullName;
        foreach (var file in modFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, file))!);
            File.WriteAllText(Path.Combine(source, file), "mod");
        }
        return new Profile { Name = name, Creator = creator, SourcePath = source };
    }

    private static Dictionary<string, Profile> Active(params Profile[] profiles) => profiles.ToDictionary(p => p.Name);

    [Fact]
    public async Task SavedPresets_AreListedAndLoadBack()
    {
        var library = Library();
        var preset = new Preset { Name = "Mine", Curator = "Ana", Options = [new ModOption { Name = "Kits", Modder = "Bob" }] };
        // The save name is trimmed, so "  Zeta " becomes Zeta.json; the list follows the save
        // names, not the presets' Name values.
        await library.SavePresetAsync(preset, "  Zeta ");
        await library.SavePresetAsync(new Preset { Name = "Other" }, "Alpha");

        Assert.Equal(["Alpha", "Zeta"], await library.GetAvailablePresetsAsync());
        var loaded = await library.LoadPresetAsync(Path.Combine(_paths.PresetsDir, "Zeta.json"), null);
        Assert.NotNull(loaded);
        Assert.Equal(("Mine", "Ana", "Kits", "Bob"), (loaded.Name, loaded.Curator, loaded.Options[0].Name, loaded.Options[0].Modder));
    }

    [Fact]
    public async Task SavePreset_OverExistingName_ReplacesIt_AndLeavesNoTempFile()
    {
        var library = Library();
        await library.SavePresetAsync(new Preset { Name = "Old" }, "P");
        // "P " trims to P, so the second save replaces the first; only P.json remains, with no
        // temp file beside it.
        await library.SavePresetAsync(new Preset { Name = "New" }, "P ");

        Assert.Equal("New", (await library.LoadPresetAsync(Path.Combine(_paths.PresetsDir, "P.json"), null))!.Name);
        Assert.Equal(["P.json"], Directory.GetFiles(_paths.PresetsDir).Select(Path.GetFileName));
    }

    [Fact]
    public async Task LoadPreset_MissingFile_GivesNull() =>
        Assert.Null(await Library().LoadPresetAsync(Path.Combine(_paths.PresetsDir, "none.json"), null));

    [Fact]
    public async Task ProcessPreset_ResolvesSeparatorsAndScannedModsAgainstTheProfile()
    {
        // The lowercase name "home kits" must match Home Kits.fifamod inside a subfolder, while a
        // .txt file named notes does not resolve the notes option.
        var profile = ProfileWith("p1", "Ana", Path.Combine("Kits", "Home Kits.fifamod"), "notes.txt");
        var separator = new ModOption { Separator = true, Tag = "Kits" };
        var preset = new Preset { Options = [separator, new ModOption { Name = "home kits" }, new ModOption { Name = "notes" }] };

        var result = await Library().ProcessPresetAsync(preset, Active(profile), null);

        Assert.Equal([ModStatus.Copied, ModStatus.Copied, ModStatus.NotFound], result.Select(o => o.Status));
        // A separator counts as Copied and has an empty source path.
        Assert.Equal(string.Empty, result[0].SourcePath);
        Assert.Equal(Path.Combine(profile.SourcePath, "Kits", "Home Kits.fifamod"), result[1].SourcePath);
        Assert.Equal("Not found in any active modder profile.", result[2].StatusDetail);
        // ProcessPresetAsync returns new option objects, so the input preset keeps status Unknown.
        Assert.Equal(ModStatus.Unknown, preset.Options[1].Status); // the preset's own rows are left alone
    }

    [Theory]
    [InlineData("none", "No active modder profiles.")]
    [InlineData("missing-folder", "Source folder unavailable (moved, renamed, or on a disconnected drive).")]
    [InlineData("stale-catalogue", "File missing from the mod library — refresh the modder profile.")]
    public async Task ProcessPreset_UnresolvedMod_TellsWhy(string setup, string detail)
    {
        // Three setups each give their own message: no active profiles; a profile whose source
        // folder is gone; and a catalogue that lists Kits.fifamod while the folder lacks it.
        var profiles = setup == "none" ? Active() : Active(ProfileWith("p1", "Ana"));
        if (setup == "missing-folder") profiles["p1"].SourcePath = _tmp.Combine("gone");
        var index = setup == "stale-catalogue" ? new CatalogueIndex([new CatalogueItem { Name = "Kits", RelativePath = "Kits.fifamod" }]) : null;
        var preset = new Preset { Options = [new ModOption { Name = "Kits" }] };

        var option = (await Library(index).ProcessPresetAsync(preset, profiles, null)).Single();

        Assert.Equal((ModStatus.NotFound, detail), (option.Status, option.StatusDetail));
    }

    [Theory]
    [InlineData(null, "first")]
    [InlineData("BOB", "second")]
    [InlineData("Carol", "first")]
    public async Task ProcessPreset_SearchesTheNamedModdersProfileFirst(string? modder, string expectedProfile)
    {
        // Both profiles hold Kits.fifamod. With no modder, or one that matches no creator, the
        // first profile wins; the all-caps modder matches the second profile's creator regardless
        // of case.
        var profiles = Active(ProfileWith("first", "Ana", "Kits.fifamod"), ProfileWith("second", "Bob", "Kits.fifamod"));
        var preset = new Preset { Options = [new ModOption { Name = "Kits", Modder = modder }] };

        var option = (await Library().ProcessPresetAsync(preset, profiles, null)).Single();

        Assert.Equal(Path.Combine(profiles[expectedProfile].SourcePath, "Kits.fifamod"), option.SourcePath);
    }
}
