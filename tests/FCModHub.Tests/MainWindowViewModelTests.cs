/*
 * Holds the wiring shared by both main-window test classes and tests preset listing and the
 * versioned-name rule. Workspace fills a fresh provider with singleton services and transient view
 * models, and WriteJson serializes a model to a path after creating its folder. The listing test
 * writes a profile, settings and two presets, then checks the sorted list and how each option of
 * the selected preset resolves against the active profile.
 */
using System.Text.Json;
using FCModHub.Models;
using FCModHub.Services;
using FCModHub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace FCModHub.Tests;

public sealed class MainWindowViewModelTests : IDisposable
{
    /// <summary>
    /// Each test instance owns its own temp tree, released in Dispose.
    /// </summary>
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// The registrations of App.BuildWorkspace, with the paths rooted in the temp folder and the
    /// confirmation dialogs answered by <paramref name="dialogs"/>.
    /// </summary>
    internal static ServiceProvider Workspace(TempFolder tmp, PathService paths, IDialogService? dialogs = null)
    {
        var services = new ServiceCollection();
        // Roots the registry in the temp user folder.
        services.AddSingleton(new GameRegistry(tmp.Combine("user"), GameRegistry.Supported));
        // Registers the current game as exposed by the given paths.
        services.AddSingleton(paths.Game);
        services.AddLogging();
        services.AddSingleton<IPathService>(paths);
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IProfileService, ProfileService>();
        services.AddSingleton<IPresetLibraryService, PresetLibraryService>();
        services.AddSingleton<IFileSystemService, FileSystemService>();
        services.AddSingleton<IGamePathDiscoveryService, GamePathDiscoveryService>();
        services.AddSingleton<ILoggingService, LoggingService>();
        // Without a dialogs argument, every confirmation is answered no.
        services.AddSingleton(dialogs ?? new AnsweringDialogs(false));
        services.AddSingleton<IFmmService, FmmService>();
        services.AddSingleton<IFmmModLibraryService, FmmModLibraryService>();
        services.AddSingleton<IFmmProfileDiscoveryService, FmmProfileDiscoveryService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IPresetImportExportService, PresetImportExportService>();
        services.AddSingleton<ICatalogueService, CatalogueService>();
        services.AddSingleton<ISquadFileService, SquadFileService>();
        services.AddSingleton<ISmartSearchService, SmartSearchService>();
        services.AddSingleton<ISourcePathResolutionService, SourcePathResolutionService>();
        services.AddSingleton<IModStorageService, ModStorageService>();
        services.AddSingleton<IModMaterializer, ModMaterializer>();
        services.AddSingleton<ISourceSignatureService, SourceSignatureService>();
        services.AddSingleton<IExperimentalFeatureGate, ExperimentalFeatureGate>();
        services.AddSingleton<IGameplayBuilderFeatureGate, GameplayBuilderFeatureGate>();
        // View models are transient, so each resolve gives a new instance; services are
        // singletons, so a settings change made through one is seen by all of them.
        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ApplyModsDialogViewModel>();
        services.AddTransient<ChangeProfileViewModel>();
        return services.BuildServiceProvider();
    }

    internal static void WriteJson(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Default serializer options write PascalCase property names as declared on the models.
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }

    [Fact]
    public async Task ListsThePresets_AndSelectingOneShowsItsModsResolvedAgainstTheActiveProfile()
    {
        var paths = new PathService(NullLogger<PathService>.Instance, GameRegistry.Default, _tmp.Combine("user"), _tmp.Combine("templates"));
        var source = Directory.CreateDirectory(_tmp.Combine("source")).FullName;
        File.WriteAllText(Path.Combine(source, "Kits.fifamod"), "mod");
        WriteJson(Path.Combine(paths.ProfilesDir, "p1", "profile.json"), new Profile { Name = "p1", Creator = "Ana", SourcePath = source });
        WriteJson(paths.SettingsFile, new AppSettings { SelectedProfileNames = ["p1"] });
        WriteJson(Path.Combine(paths.PresetsDir, "Career.json"), new Preset { Name = "Career", Options = [new() { Name = "Kits" }, new() { Name = "Faces" }] });
        WriteJson(Path.Combine(paths.PresetsDir, "Arcade.json"), new Preset { Name = "Arcade", Options = [new() { Name = "Faces" }] });

        using var provider = Workspace(_tmp, paths);
        using var vm = provider.GetRequiredService<MainWindowViewModel>();
        await vm.Initialization;
        // Listed by name, so Arcade comes before Career.
        Assert.Equal(["Arcade", "Career"], vm.PresetList);

        vm.SelectedPreset = "Career";
        await vm.PresetLoading;

        // Kits exists in the source folder and resolves as Copied; Faces does not and is NotFound,
        // and the preset's order is kept.
        Assert.Equal([("Kits", ModStatus.Copied), ("Faces", ModStatus.NotFound)], vm.ModList.Select(row => (row.Name, row.Mod.Status)));
        Assert.Equal(Path.Combine(source, "Kits.fifamod"), vm.ModList[0].Mod.SourcePath);
    }

    /// <summary>
    /// Plain Career starts at V1, and Career (V2) continues at V3. With V1 and V2 taken, the rule
    /// skips to V3. A lowercase (v2) is not read as a version, so (V1) is appended. The taken check
    /// is passed as taken.Contains.
    /// </summary>
    [Theory]
    [InlineData("Career", new string[0], "Career (V1)")]
    [InlineData("Career (V2)", new string[0], "Career (V3)")]
    [InlineData("Career", new[] { "Career (V1)", "Career (V2)" }, "Career (V3)")]
    [InlineData("Career (v2)", new string[0], "Career (v2) (V1)")]
    public void VersionedName_StartsAfterTheGivenVersion_AndSkipsTakenNames(string name, string[] taken, string expected) =>
        Assert.Equal(expected, MainWindowViewModel.NextVersionedPresetName(name, taken.Contains));
}
