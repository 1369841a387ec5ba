/*
 * Drives the main window view model end to end through a provider built with the app's
 * registrations, over a temp tree that holds a copied FMM stub, a source folder with a mod and a
 * squad file, one modder profile, settings pointing at the copied executable, and a Career preset.
 * Each test calls StartAsync, which waits for initialization, selects Career and waits for its
 * mods to load. Each test then runs one job: apply to FMM through the apply dialog, clear FMM
 * mods, save settings, import or export through file pickers, or delete. Outcomes are read back
 * from the stub's JSON, the disk and StatusText.
 */
using System.Reflection;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using FCModHub.Models;
using FCModHub.Services;
using FCModHub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using static FCModHub.Tests.MainWindowViewModelTests;

namespace FCModHub.Tests;

/// <summary>
/// The main window's jobs through its view model, joined to the services as App builds them, with
/// a temp copy of stubs/fmm as the host. FmmService waits 2 s per apply or clear.
/// </summary>
public sealed class MainWindowJobsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temp tree, released
    /// in Dispose.
    /// </summary>
    private readonly TempFolder _tmp = new();
    private readonly PathService _paths;
    private readonly string _exe;
    private readonly string _fmmJson;

    public MainWindowJobsTests()
    {
        // Rooting user data and templates in the temp folder places ProfilesDir, PresetsDir and
        // SettingsFile inside it.
        _paths = new PathService(NullLogger<PathService>.Instance, GameRegistry.Default, _tmp.Combine("user"), _tmp.Combine("templates"));
        var fmm = _tmp.Combine("fmm");
        // Copies the stub file by file, keeping relative paths, so tests can edit the JSON or
        // delete the executable without touching the checked-in stub.
        foreach (var file in Directory.GetFiles(StubFmm(), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(fmm, Path.GetRelativePath(StubFmm(), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // _fmmJson is the stub's state file, which FmmService writes and AppliedMods reads back.
        _exe = Path.Combine(fmm, "FIFA Mod Manager.exe");
        _fmmJson = Path.Combine(fmm, "FIFA Mod Manager.json");
        // Kits.fifamod sits at the source root and the squad file under Squads, matching the
        // profile's SquadFiles path Squads/Squads_2027.
        var source = _tmp.Combine("source");
        Directory.CreateDirectory(Path.Combine(source, "Squads"));
        File.WriteAllText(Path.Combine(source, "Kits.fifamod"), "kits");
        File.WriteAllText(Path.Combine(source, "Squads", "Squads_2027"), "squad");
        WriteJson(Path.Combine(_paths.ProfilesDir, "p1", "profile.json"), new Profile
        {
            Name = "p1", Creator = "Ana", SourcePath = source,
            SquadFiles = [new() { Name = "Squads_2027", Path = "Squads/Squads_2027", Category = "Squads" }]
        });
        // Selects p1 as the active profile; the squad location is a folder not yet created, so the
        // apply test can confirm that the squad file was copied there.
        WriteJson(_paths.SettingsFile, new AppSettings
        {
            SelectedProfileNames = ["p1"], FifaModManagerExecutablePath = _exe, SquadFileLocationPath = _tmp.Combine("squads")
        });
        // The first option is a separator tagged Kits and the second is the Kits mod; the apply
        // test expects both, in this order, in the FMM profile.
        WriteJson(Path.Combine(_paths.PresetsDir, "Career.json"), new Preset
        {
            Name = "Career", TargetFmmProfile = "Default", Options = [new() { Name = "Kits", Separator = true, Tag = "Kits" }, new() { Name = "Kits" }]
        });
    }

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// The order of steps matters: initialization must finish before SelectedPreset is set, and
    /// PresetLoading must be awaited before ModList is read. The caller owns and disposes the
    /// returned provider.
    /// </summary>
    private async Task<(ServiceProvider, MainWindowViewModel)> StartAsync(IDialogService? dialogs = null)
    {
        var provider = Workspace(_tmp, _paths, dialogs);
        var vm = provider.GetRequiredService<MainWindowViewModel>();
        await vm.Initialization;
        vm.SelectedPreset = "Career";
        await vm.PresetLoading;
        return (provider, vm);
    }

    /// <summary>
    /// Rereads the file on every call and indexes the FC27 profiles array, where 0 is Default and 1
    /// is Career Mode in the stub.
    /// </summary>
    private JsonArray AppliedMods(int profile) => JsonNode.Parse(File.ReadAllText(_fmmJson))!["Profiles"]!["FC27"]![profile]!["AppliedMods"]!.AsArray();

    [Fact]
    public async Task ApplyToFmm_ClearsTheChosenProfile_ThenWritesThePresetsModsAndCopiesTheSquadFile()
    {
        // Seeds profile 1 with a stale entry, so the clear-before-apply option has something to
        // remove.
        var json = JsonNode.Parse(File.ReadAllText(_fmmJson))!;
        json["Profiles"]!["FC27"]![1]!["AppliedMods"] = JsonNode.Parse("""[{"ModFilePath":"Old.fifamod","IsEnabled":true}]""");
        File.WriteAllText(_fmmJson, json.ToJsonString());
        var (provider, vm) = await StartAsync();
        using var _ = provider;
        var dialog = provider.GetRequiredService<ApplyModsDialogViewModel>();
        Assert.True(await vm.PrepareApplyModsDialogAsync(dialog));
        Assert.Equal(["Default", "Career Mode"], dialog.AvailableFmmProfiles);
        ApplyModsDialogResult? result = null;
        // Captures the dialog's result instead of closing a window; SetOutput completes the
        // interaction so Execute can return.
        dialog.CloseDialogInteraction.RegisterHandler(context => { result = context.Input; context.SetOutput(Unit.Default); });

        dialog.SelectedFmmProfileName = "Career Mode";
        dialog.CopySquadFile = true;
        dialog.ClearTargetFmmProfileBeforeApply = true;
        await dialog.ApplyCommand.Execute();

        // A separator becomes an empty, disabled entry carrying its label, and the stale entry is
        // gone. Profile 0 is untouched, the mod file lands in Mods/FC27 next to the executable,
        // and the chosen profile is saved back into the preset.
        Assert.True(await vm.ApplyModsToFmmAsync(result));
        Assert.Equal("""[{"ModFilePath":"","IsEnabled":false,"SeparatorLabel":"Kits"},{"ModFilePath":"Kits.fifamod","IsEnabled":true}]""", AppliedMods(1).ToJsonString());
        Assert.Empty(AppliedMods(0));
        Assert.Equal("kits", File.ReadAllText(Path.Combine(Path.GetDirectoryName(_exe)!, "Mods", "FC27", "Kits.fifamod")));
        Assert.Equal("squad", File.ReadAllText(_tmp.Combine("squads", "Squads_2027")));
        Assert.Equal(("Career Mode", "Career Mode"), (vm.SelectedFmmProfile, (await provider.GetRequiredService<IPresetLibraryService>()
            .LoadPresetAsync(Path.Combine(_paths.PresetsDir, "Career.json")))!.TargetFmmProfile));
    }

    [Fact]
    public async Task ApplyToFmm_WithoutAProfileOrExecutable_ChangesNothing()
    {
        var (provider, vm) = await StartAsync();
        using var _ = provider;
        var dialog = provider.GetRequiredService<ApplyModsDialogViewModel>();
        Assert.True(await vm.PrepareApplyModsDialogAsync(dialog));
        // A blank profile name disables the command, and a direct call with an empty name is
        // refused as well.
        dialog.SelectedFmmProfileName = " ";
        Assert.False(await dialog.ApplyCommand.CanExecute.FirstAsync());
        Assert.False(await vm.ApplyModsToFmmAsync(new ApplyModsDialogResult(true, "", "FC27", false, false, null, null)));
        Assert.Empty(AppliedMods(0));

        // With the executable gone, preparing the dialog fails and the status says why.
        File.Delete(_exe);
        Assert.False(await vm.PrepareApplyModsDialogAsync(provider.GetRequiredService<ApplyModsDialogViewModel>()));
        Assert.Equal("FIFA Mod Manager executable not found.", vm.StatusText);
    }

    [Fact]
    public async Task ClearFmmMods_EmptiesTheLastUsedProfileAndDeletesTheLibraryFilesWhenSettingsSaySo()
    {
        // Puts Old.fifamod both in the library folder and in profile 0's list, so the clear job
        // has a file and an entry to remove.
        var library = Path.Combine(Path.GetDirectoryName(_exe)!, "Mods", "FC27");
        File.WriteAllText(Path.Combine(library, "Old.fifamod"), "old");
        var json = JsonNode.Parse(File.ReadAllText(_fmmJson))!;
        json["Profiles"]!["FC27"]![0]!["AppliedMods"] = JsonNode.Parse("""[{"ModFilePath":"Old.fifamod","IsEnabled":true}]""");
        File.WriteAllText(_fmmJson, json.ToJsonString());
        // A confirming dialog answers the clear prompt; the delete setting is changed on the
        // shared singleton settings after start-up, before the command runs.
        var (provider, vm) = await StartAsync(new AnsweringDialogs(true));
        using var _ = provider;
        provider.GetRequiredService<ISettingsService>().Settings.DeleteModsOnFmmClear = true;

        await vm.ClearFmmModsCommand.Execute();

        Assert.Equal("Process complete. Mods cleared from FMM.", vm.StatusText);
        Assert.Empty(AppliedMods(0));
        Assert.False(File.Exists(Path.Combine(library, "Old.fifamod")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Settings_SaveWritesSettingsJson_ReadBackAtTheNextStart_OrKeepTheOldValuesWhenTheFileCannotBeWritten(bool unwritable)
    {
        using var provider = Workspace(_tmp, _paths);
        await provider.GetRequiredService<ISettingsService>().LoadSettingsAsync();
        var settings = provider.GetRequiredService<SettingsViewModel>();
        bool? closedWith = null;
        settings.CloseDialogInteraction.RegisterHandler(context => { closedWith = context.Input; context.SetOutput(Unit.Default); });
        // A directory with the settings file's name makes the save fail.
        if (unwritable)
        {
            File.Delete(_paths.SettingsFile);
            Directory.CreateDirectory(_paths.SettingsFile);
        }

        settings.FifaModManagerPath = _tmp.Combine("other", "FIFA Mod Manager.exe");
        settings.FcGameFolderPath = _tmp.Combine("game");
        settings.PresetExportFormat = PresetExportFormat.Yaml;
        settings.ClearTargetFmmProfileBeforeApply = true;
        await settings.SaveSettingsCommand.Execute();

        // On success the dialog closes with true; on failure it stays open (no close input) and
        // shows an error message.
        Assert.Equal(unwritable ? null : true, closedWith);
        Assert.Equal(unwritable, settings.SettingsErrorMessage != "");
        // The failing case expects the values loaded at start to remain: the copied executable
        // path, an empty game folder, Json and false.
        var expected = unwritable ? (_exe, "", PresetExportFormat.Json, false) : (settings.FifaModManagerPath, _tmp.Combine("game"), PresetExportFormat.Yaml, true);
        var current = provider.GetRequiredService<ISettingsService>().Settings;
        Assert.Equal(expected, (current.FifaModManagerExecutablePath, current.FcGameFolderPath, current.PresetExportFormat, current.ClearTargetFmmProfileBeforeApply));
        if (unwritable)
            return;
        // A separate SettingsService reads the file from disk, proving the values were persisted
        // and not only held in memory.
        var reread = new SettingsService(NullLogger<SettingsService>.Instance, _paths);
        await reread.LoadSettingsAsync();
        Assert.Equal(expected, (reread.Settings.FifaModManagerExecutablePath, reread.Settings.FcGameFolderPath, reread.Settings.PresetExportFormat, reread.Settings.ClearTargetFmmProfileBeforeApply));
    }

    [Fact]
    public async Task ImportFromFile_AddsAndSelectsThePreset_AndExportWritesTheSelectedOne()
    {
        var (provider, vm) = await StartAsync();
        using var _ = provider;
        // The imported preset is also named Career, so it is stored as Career (V1) and selected,
        // and its Kits option resolves against p1.
        File.WriteAllText(_tmp.Combine("in.yaml"), "name: Career\ncurator: Bo\noptions:\n- name: Kits\n");
        vm.ShowOpenFileDialogInteraction.RegisterHandler(context => context.SetOutput(LocalFileProxy.For(_tmp.Combine("in.yaml"))));
        // Answers the save picker with the suggested file name inside the temp folder.
        vm.ShowSaveFileDialogInteraction.RegisterHandler(context => context.SetOutput(LocalFileProxy.For(_tmp.Combine(context.Input.SuggestedFileName!))));

        await vm.ImportPresetFromFileCommand.Execute();
        Assert.Equal(["Career", "Career (V1)"], vm.PresetList);
        Assert.Equal("Career (V1)", vm.SelectedPreset);
        Assert.Equal([("Kits", ModStatus.Copied)], vm.ModList.Select(row => (row.Name, row.Mod.Status)));

        await vm.ExportPresetToFileCommand.Execute();
        // The imported YAML sets no target profile, yet the export carries Default.
        Assert.Equal("Preset 'Career (V1)' exported to Career (V1).json.", vm.StatusText);
        var exported = JsonNode.Parse(File.ReadAllText(_tmp.Combine("Career (V1).json")))!;
        Assert.Equal(("Career (V1)", "Bo", "Default"), ((string?)exported["Name"], (string?)exported["Curator"], (string?)exported["TargetFmmProfile"]));
    }

    [Fact]
    public async Task ImportFromFile_ContentThatIsNotAPreset_AddsNothing()
    {
        var (provider, vm) = await StartAsync();
        using var _ = provider;
        // Malformed content: the import reports that no preset was found and leaves the list
        // unchanged.
        File.WriteAllText(_tmp.Combine("bad.json"), "{ \"Curator\": broken");
        vm.ShowOpenFileDialogInteraction.RegisterHandler(context => context.SetOutput(LocalFileProxy.For(_tmp.Combine("bad.json"))));

        await vm.ImportPresetFromFileCommand.Execute();
        Assert.Equal("No preset found in bad.json.", vm.StatusText);
        Assert.Equal(["Career"], vm.PresetList);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Delete_RemovesTheFileAndTheEntry_OnlyWhenConfirmed(bool confirm)
    {
        // Runs once confirming and once declining; the dialog records the title it was asked with.
        var dialogs = new AnsweringDialogs(confirm);
        var (provider, vm) = await StartAsync(dialogs);
        using var _ = provider;

        await vm.DeletePresetCommand.Execute();

        Assert.Equal("Delete preset", dialogs.AskedTitle);
        Assert.Equal(!confirm, File.Exists(Path.Combine(_paths.PresetsDir, "Career.json")));
        Assert.Equal(confirm ? [] : ["Career"], vm.PresetList);
        Assert.Equal(confirm ? null : "Career", vm.SelectedPreset);
        Assert.Equal(confirm ? "Preset 'Career' deleted." : "Delete cancelled.", vm.StatusText);
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time, so the stub resolves two
    /// folders up from the test sources whatever the working directory.
    /// </summary>
    private static string StubFmm([CallerFilePath] string thisFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", "..", "stubs", "fmm"));

    /// <summary>
    /// What a file picker returns for a local file; only its path is read. Avalonia's interface
    /// cannot be implemented in code, so a runtime proxy stands in.
    /// </summary>
    public class LocalFileProxy : DispatchProxy
    {
        /// <summary>
        /// Set once by For, right after the proxy is created.
        /// </summary>
        private string _path = "";

        public static IStorageFile For(string path)
        {
            // DispatchProxy.Create returns an object that implements IStorageFile and derives from
            // LocalFileProxy, which is why the cast can reach _path.
            var file = Create<IStorageFile, LocalFileProxy>();
            ((LocalFileProxy)(object)file)._path = path;
            return file;
        }

        /// <summary>
        /// Only the Path and Name getters are answered; every other member gets null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method?.Name switch
        {
            "get_Path" => new Uri(_path),
            "get_Name" => Path.GetFileName(_path),
            _ => null
        };
    }
}

/// <summary>Answers every confirmation with <paramref name="answer"/> and keeps the last title asked.</summary>
internal sealed class AnsweringDialogs(bool answer) : IDialogService
{
    /// <summary>
    /// Null until the first confirmation; tests read it to check which prompt was shown.
    /// </summary>
    public string? AskedTitle { get; private set; }

    public Task<bool> ShowConfirmationDialogAsync(string title, string message, string confirmText, string cancelText)
    {
        AskedTitle = title;
        return Task.FromResult(answer);
    }

    /// <summary>
    /// These tests are not expected to open the profile configuration dialog, so calling it throws.
    /// </summary>
    public Task<bool> ShowConfigureProfileDialogAsync(Window owner, ConfigureProfileViewModel viewModel) => throw new NotSupportedException();
}
