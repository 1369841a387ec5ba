/*
 * Tests build real services over a private temp folder, with a PathService whose data and template
 * directories sit inside it. One test saves a preset through PresetLibraryService under its safe
 * file name, then reads it back by the listed name. The other builds ProfileService from concrete
 * collaborators and checks TryAutoAssignProfileOptionsFromSource against an existing source
 * folder, a missing one and a blank one.
 */
using FCModHub.Helpers;
using FCModHub.Models;
using FCModHub.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace FCModHub.Tests;

/// <summary>
/// Rules the preset editor and the profile picker rest on: the safe file name a preset is saved
/// under, and keeping a profile whose saved source folder still exists.
/// </summary>
public sealed class EditPresetViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temp folder, and
    /// Dispose deletes it.
    /// </summary>
    private readonly TempFolder _tmp = new();
    private readonly PathService _paths;

    public EditPresetViewModelTests() =>
        _paths = new PathService(NullLogger<PathService>.Instance, GameRegistry.Default, _tmp.Combine("data"), _tmp.Combine("templates"));

    public void Dispose() => _tmp.Dispose();

    [Fact]
    public async Task PresetSavedUnderItsSafeName_IsFoundAgainByTheListedName()
    {
        var library = new PresetLibraryService(NullLogger<PresetLibraryService>.Instance, _paths,
            new FakeCatalogueService(), new FakeModStorageService());
        // The file name and the stored name differ: " Kits/Faces " is saved as Kits_Faces, as the
        // next assertion expects, while the JSON keeps the raw name with its spaces and slash.
        await library.SavePresetAsync(new Preset { Name = " Kits/Faces " }, " Kits/Faces ".ToSafeFileName());

        string listed = Assert.Single(await library.GetAvailablePresetsAsync());
        Assert.Equal("Kits_Faces", listed);
        // The path is rebuilt from the listed name with the same ToSafeFileName call, so the
        // lookup lands on the file that was written.
        var loaded = await library.LoadPresetAsync(Path.Combine(_paths.PresetsDir, listed.ToSafeFileName() + ".json"), null);
        Assert.Equal(" Kits/Faces ", loaded?.Name);
    }

    [Theory]
    [InlineData("exists", true)]
    [InlineData("missing", false)]
    [InlineData("", false)]
    public void TryAutoAssignProfileOptionsFromSource_KeepsOnlyAnExistingSourceFolder(string source, bool expected)
    {
        // Only the "exists" case gets a real folder; "missing" stays a path that is never created.
        Directory.CreateDirectory(_tmp.Combine("exists"));
        var fs = new FileSystemService();
        var catalogue = new CatalogueService(NullLogger<CatalogueService>.Instance, _paths, fs);
        var signatures = new SourceSignatureService(NullLogger<SourceSignatureService>.Instance, fs);
        // ProfileService and SourcePathResolutionService share the same FileSystemService,
        // CatalogueService and SourceSignatureService instances.
        var profiles = new ProfileService(NullLogger<ProfileService>.Instance, _paths,
            new SettingsService(NullLogger<SettingsService>.Instance, _paths), fs, catalogue,
            new SquadFileService(NullLogger<SquadFileService>.Instance, fs),
            new SourcePathResolutionService(NullLogger<SourcePathResolutionService>.Instance, catalogue, signatures, fs),
            new ModStorageService(_paths, fs), signatures);

        // A blank source keeps SourcePath empty instead of becoming a path inside the temp folder,
        // so that case tests an unset source.
        var profile = new Profile { Name = "Alpha", SourcePath = source == "" ? "" : _tmp.Combine(source) };

        Assert.Equal(expected, profiles.TryAutoAssignProfileOptionsFromSource(profile));
    }
}
