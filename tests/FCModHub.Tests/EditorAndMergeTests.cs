/*
 * These tests drive the preset editor and the merge dialog against a seeded workspace. The
 * constructor writes profile p1, whose catalogue holds Kits and Faces, and settings that select
 * p1. It also writes two presets, each led by a tagged separator: Career (Top, Kits, Balls) and
 * Arcade (Low, Balls, Faces). Balls is absent from the catalogue. Each test first resolves
 * MainWindowViewModel and awaits its Initialization. It then creates the dialog view model from
 * the same provider and captures what the dialog closes with through its CloseDialogInteraction.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json;
using FCModHub.Models;
using FCModHub.Services;
using FCModHub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace FCModHub.Tests;

/// <summary>
/// The preset editor and the merge dialog's view models, built from the services as
/// App.BuildWorkspace registers them and joined to the main window's view model, on a temp folder.
/// </summary>
public sealed class EditorAndMergeTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    private readonly PathService _paths;
    private readonly ServiceProvider _provider;

    public EditorAndMergeTests()
    {
        _paths = new PathService(NullLogger<PathService>.Instance, GameRegistry.Default, _tmp.Combine("user"), _tmp.Combine("templates"));
        // The method group is bound to a delegate only to shorten the seeding lines below.
        Action<string, object> write = MainWindowViewModelTests.WriteJson;
        // SourcePath is the temp root, which exists, so the profile points at a real source
        // folder.
        write(Path.Combine(_paths.ProfilesDir, "p1", "profile.json"), new Profile { Name = "p1", Creator = "Ana", Catalogue = "p1.json", SourcePath = _tmp.Root });
        write(Path.Combine(_paths.CataloguesDir, "p1.json"), new[] { new ModOption { Name = "Kits" }, new ModOption { Name = "Faces" } });
        write(_paths.SettingsFile, new AppSettings { SelectedProfileNames = ["p1"] });
        // Balls appears in both presets but not in p1's catalogue; the rename and merge tests rely
        // on it surviving anyway.
        write(Path.Combine(_paths.PresetsDir, "Career.json"), new Preset { Name = "Career", Options = [Separator("Top"), new() { Name = "Kits" }, new() { Name = "Balls" }] });
        write(Path.Combine(_paths.PresetsDir, "Arcade.json"), new Preset { Name = "Arcade", Options = [Separator("Low"), new() { Name = "Balls" }, new() { Name = "Faces" }] });

        _provider = MainWindowViewModelTests.Workspace(_tmp, _paths);
    }

    public void Dispose()
    {
        // The provider is disposed before the folder its services work in is deleted.
        _provider.Dispose();
        _tmp.Dispose();
    }

    private static ModOption Separator(string tag) => new() { Name = "Separator", Separator = true, Tag = tag };

    private async Task<MainWindowViewModel> MainAsync()
    {
        var main = _provider.GetRequiredService<MainWindowViewModel>();
        // Tests read PresetList and ActiveProfiles, so they must wait for the view model's load to
        // finish.
        await main.Initialization;
        return main;
    }

    /// <summary>Opens the editor as ShowPresetEditorAsync does and waits for the catalogue.</summary>
    private static async Task<EditPresetViewModel> EditorAsync(IServiceProvider provider, MainWindowViewModel main, Preset preset, List<Preset?> closedWith)
    {
        // ActivatorUtilities fills the constructor from the provider, so the editor needs no
        // registration of its own.
        var editor = ActivatorUtilities.CreateInstance<EditPresetViewModel>(provider);
        // ReactiveUI needs a handler that sets an output, or the interaction throws; the handler
        // also records the preset the editor closed with.
        editor.CloseDialogInteraction.RegisterHandler(i => { closedWith.Add(i.Input); i.SetOutput(Unit.Default); });
        editor.SetAvailableProfiles(main.ActiveProfiles.ToList());
        editor.LoadPreset(preset, editor.AvailableProfiles.ToList(), editor.AvailableProfiles.First());
        // The catalogue loads asynchronously, so this polls for up to about 2 s (100 × 20 ms). It
        // gives up silently, and a later Single then fails instead.
        for (var i = 0; i < 100 && editor.AvailableModOptions.Count == 0; i++)
            await Task.Delay(20);
        return editor;
    }

    [Theory]
    [InlineData("Mix", "Mix")]
    [InlineData(" Career ", "Career (V1)")]
    public async Task NewPreset_PicksCatalogueOptions_IsSavedUnderItsNameOrTheNextVersion_AndListed(string typed, string saved)
    {
        using var main = await MainAsync();
        var closed = new List<Preset?>();
        using var editor = await EditorAsync(_provider, main, new Preset(), closed);

        // Adding to the selection list stands in for a list-box selection, which AddOptionCommand
        // then moves into the preset.
        editor.SelectedAvailableOptionsFromListBox.Add(editor.AvailableModOptions.Single(o => o.Name == "Kits"));
        await editor.AddOptionCommand.Execute();
        await editor.AddNativeSeparatorCommand.Execute();
        // " Career " trims to an existing preset's name, so it is saved as "Career (V1)", and
        // Career.json keeps its three options.
        editor.PresetName = typed;
        var result = await editor.SaveCommand.Execute();
        // Applying the saved name selects it in the main window and fills ModList in the order the
        // options were added.
        await main.ApplyPresetAsync(result.Name);

        Assert.Same(result, Assert.Single(closed));
        Assert.Equal(saved, main.SelectedPreset);
        Assert.Equal(["Arcade", "Career", saved], main.PresetList.Order());
        Assert.Equal(["Kits", "Separator"], main.ModList.Select(row => row.Name));
        Assert.Equal(3, JsonSerializer.Deserialize<Preset>(File.ReadAllText(Path.Combine(_paths.PresetsDir, "Career.json")))!.Options.Count);
    }

    [Fact]
    public async Task Rename_SavesUnderTheNewName_RemovesTheOldFile_AndSelectsTheNewOne()
    {
        using var main = await MainAsync();
        var library = _provider.GetRequiredService<IPresetLibraryService>();
        // Career comes from disk, so the editor works on an existing preset and a save under a new
        // name is a rename.
        var career = await library.LoadPresetAsync(Path.Combine(_paths.PresetsDir, "Career.json"));
        using var editor = await EditorAsync(_provider, main, career!, []);

        editor.PresetName = "Season";
        var result = await editor.SaveCommand.Execute();
        await main.ApplyPresetAsync(result.Name);

        Assert.False(File.Exists(Path.Combine(_paths.PresetsDir, "Career.json")));
        Assert.Equal(["Arcade", "Season"], main.PresetList.Order());
        Assert.Equal("Season", main.SelectedPreset);
        // The renamed preset keeps its leading separator and Balls, even though the catalogue
        // lacks Balls.
        Assert.Equal(["Separator", "Kits", "Balls"], main.ModList.Select(row => row.Name));
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    public async Task Save_WithABlankName_WritesNothing_AndKeepsTheEditorOpen(string name)
    {
        using var main = await MainAsync();
        var closed = new List<Preset?>();
        using var editor = await EditorAsync(_provider, main, new Preset(), closed);
        // A separator makes the preset non-empty, so the blank name is the only thing that can
        // stop the save.
        await editor.AddNativeSeparatorCommand.Execute();

        editor.PresetName = name;

        // A refused save returns null and never raises the close interaction, which leaves the
        // dialog open.
        Assert.Null(await editor.SaveCommand.Execute());
        Assert.Empty(closed);
        Assert.Equal(["Arcade.json", "Career.json"], Directory.GetFiles(_paths.PresetsDir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Merge_JoinsThePresetsInTheChosenOrder_TheBottomOneWinsAShared_AndEverySeparatorStays()
    {
        using var main = await MainAsync();
        using var merge = ActivatorUtilities.CreateInstance<MergePresetsViewModel>(_provider);
        merge.LoadAvailablePresets(main.PresetList);
        merge.AddInitialPreset("Arcade");
        // With only the initial preset listed, merging is not yet allowed.
        Assert.False(await merge.MergeCommand.CanExecute.FirstAsync());

        merge.SelectedAvailablePresetsFromListBox.Add("Career");
        await merge.AddPresetCommand.Execute();
        // Index 1 is Career, added after Arcade; moving it up puts Career first and Arcade at the
        // bottom.
        merge.SelectedItemsFromListBox.Add(merge.SelectedPresetsToMerge[1]);
        await merge.MovePresetUpCommand.Execute();
        Preset? closedWith = null;
        merge.CloseDialogInteraction.RegisterHandler(i => { closedWith = i.Input; i.SetOutput(Unit.Default); });
        var merged = await merge.MergeCommand.Execute();

        Assert.Same(merged, closedWith);
        Assert.Equal("Arcade", merged!.Name);
        // Career gives Top, Kits, Balls and Arcade gives Low, Balls, Faces. Balls appears once, at
        // Arcade's place, and both separators stay, identified by their tags.
        Assert.Equal(["Top", "Kits", "Low", "Balls", "Faces"], merged.Options.Select(o => o.Separator ? o.Tag : o.Name));
        // The merged preset takes the name Arcade, which is already listed, so the next free name
        // is "Arcade (V1)".
        Assert.Equal("Arcade (V1)", main.GetUniqueVersionedPresetName(merged.Name));
    }
}
