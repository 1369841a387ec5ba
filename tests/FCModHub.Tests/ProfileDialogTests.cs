using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json;
using FCModHub.Models;
using FCModHub.Services;
using FCModHub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

using static FCModHub.Tests.MainWindowViewModelTests;

namespace FCModHub.Tests;

/// <summary>
/// The modder-profile dialogs driven through their view models as the main window opens them:
/// change profiles (with configure), refresh (with source-folder candidates).
/// </summary>
public sealed class ProfileDialogTests : IDisposable
{
    /// <summary>
    /// Each test class instance gets its own temp root, so parallel tests never share profile or
    /// settings files.
    /// </summary>
    private readonly TempFolder _tmp = new();
    private readonly PathService _paths;

    /// <summary>
    /// User data and templates live under separate subfolders of the temp root.
    /// </summary>
    public ProfileDialogTests() =>
        _paths = new PathService(NullLogger<PathService>.Instance, GameRegistry.Default, _tmp.Combine("user"), _tmp.Combine("templates"));

    public void Dispose() => _tmp.Dispose();

    private string MakeSource(string name, params string[] files)
    {
        string dir = Directory.CreateDirectory(_tmp.Combine("mods", name)).FullName;
        foreach (string file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.WriteAllText(Path.Combine(dir, file), file);
        }
        return dir;
    }

    private Profile SavedProfile(string name) => JsonSerializer.Deserialize<Profile>(
        File.ReadAllText(Path.Combine(_paths.ProfilesDir, name, "profile.json")))!;

    /// <summary>Starts the main window's view model, as the program does before any dialog opens.</summary>
    private async Task<(ServiceProvider, MainWindowViewModel)> StartAsync(string sourceOfAlpha)
    {
        // Alpha has a source folder and Beta has none. The dialog tests rely on this difference:
        // Beta needs configuring, and only Alpha can be refreshed.
        WriteJson(Path.Combine(_paths.ProfilesDir, "Alpha", "profile.json"), new { Name = "Alpha", DisplayName = "Alpha", Creator = "Ana", SourcePath = sourceOfAlpha });
        WriteJson(Path.Combine(_paths.ProfilesDir, "Beta", "profile.json"), new { Name = "Beta", DisplayName = "Beta", Creator = "Bo" });
        // Only Alpha starts active, which is why the dialog first shows the selection as [true,
        // false].
        WriteJson(_paths.SettingsFile, new AppSettings { SelectedProfileNames = ["Alpha"] });
        var provider = Workspace(_tmp, _paths);
        var main = provider.GetRequiredService<MainWindowViewModel>();
        // Dialogs read profile and settings state that initialization loads, so it must finish
        // first.
        await main.Initialization;
        return (provider, main);
    }

    [Fact]
    public async Task ANewWorkspace_IsSeededFromTheBuildsTemplates_WithAProfileThatNeedsAFolder()
    {
        // The user folder is new and empty, and templates come from the build output's app_data,
        // so loading has to seed the workspace from those templates.
        var paths = new PathService(NullLogger<PathService>.Instance, GameRegistry.Default, _tmp.Combine("fresh"),
            Path.Combine(AppContext.BaseDirectory, "app_data"));
        using var provider = Workspace(_tmp, paths);
        var profiles = provider.GetRequiredService<IProfileService>();

        await profiles.LoadAvailableProfilesAsync();

        Profile seeded = Assert.Single(profiles.Profiles.Values);
        Assert.Equal(Path.Combine(paths.ProfilesDir, "MyMods", "profile.json"), seeded.JsonPath);
        // The seeded profile has no source folder yet, so the first time it is chosen it goes
        // through configure.
        Assert.True(await profiles.IsProfileConfigurationRequiredAsync(seeded));
    }

    [Fact]
    public async Task ChoosingAProfileThatNeedsAFolder_ConfiguresItAndSavesTheActiveProfiles()
    {
        var (provider, main) = await StartAsync(MakeSource("A", "Kits/Home.fifamod"));
        using var _ = provider;
        using var __ = main;
        string empty = MakeSource("Empty", "readme.txt"), good = MakeSource("B", "Kits/Away.fifamod", "Squads_2027");
        var vm = provider.GetRequiredService<ChangeProfileViewModel>();
        string? firstError = null;
        bool? closedWith = null;
        // This handler runs when Beta is ticked. The first save points at a folder holding only
        // readme.txt and is rejected. The second save uses real mod files and closes the dialog.
        vm.ShowConfigureDialogInteraction.RegisterHandler(async ctx =>
        {
            var configure = ctx.Input;
            configure.CloseDialogInteraction.RegisterHandler(close => { closedWith = close.Input; close.SetOutput(Unit.Default); });
            configure.SelectedModPath = empty;
            await configure.SaveCommand.Execute();
            firstError = configure.StatusMessage;
            configure.SelectedModPath = good;
            await configure.SaveCommand.Execute();
            // The configure dialog counts as successful only if it closed with true.
            ctx.SetOutput(closedWith == true);
        });

        Assert.Equal([true, false], vm.AvailableProfiles.Select(p => p.IsSelected));
        var beta = vm.AvailableProfiles[1];
        // IsSelected is set before the toggle command runs, as a ticked checkbox would do.
        beta.IsSelected = true;
        await beta.ToggleSelectionCommand.Execute();

        Assert.StartsWith("Error: Selected path does not contain any expected mod files", firstError);
        Assert.True(beta.IsSelected);
        Profile saved = SavedProfile("Beta");
        // "Squads_2027" is picked up as the profile's single squad file at configure time.
        Assert.Equal((good, "Squads_2027"), (saved.SourcePath, Assert.Single(saved.SquadFiles).Name));
        Assert.True(File.Exists(Path.Combine(_paths.CataloguesDir, "Beta.json")));

        // The selection result goes through the main view model, which writes settings and updates
        // the active list.
        await main.ProcessProfileSelectionResultAsync(await vm.SaveSelectionCommand.Execute());
        Assert.Equal(["Alpha", "Beta"], JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_paths.SettingsFile))!.SelectedProfileNames);
        Assert.Equal(["Alpha", "Beta"], main.ActiveProfiles.Select(p => p.Name));
    }

    [Fact]
    public async Task RefreshReportsProgress_AndAMovedFolderIsOfferedAppliedAndRemembered()
    {
        string v1 = MakeSource("Pack v1", "Kits/Home.fifamod", "Faces/Star.fifamod");
        var (provider, main) = await StartAsync(v1);
        using var _ = provider;
        using var __ = main;
        // With auto-resolve off, a moved folder is offered for confirmation instead of applied
        // silently.
        provider.GetRequiredService<ISettingsService>().Settings.AutoResolveRenamedSourceFolders = false;
        var statuses = new ConcurrentQueue<string>();
        // One dialog handler serves every refresh below. Each scenario swaps in its own steps
        // here.
        Func<RefreshProfilesViewModel, Task> drive = _ => Task.CompletedTask;
        bool closed = false;
        var vm = provider.GetRequiredService<ChangeProfileViewModel>();
        vm.ShowRefreshDialogInteraction.RegisterHandler(async ctx =>
        {
            // Reset on every open so each scenario sees only its own close.
            closed = false;
            ctx.Input.CloseDialogInteraction.RegisterHandler(close => { closed = true; close.SetOutput(Unit.Default); });
            ctx.Input.PropertyChanged += (_, e) => { if (e.PropertyName == "StatusMessage") statuses.Enqueue(ctx.Input.StatusMessage); };
            // Discovery runs as the dialog opens. That is when the v3 sibling further down gets
            // suggested.
            await ctx.Input.StartVersionDiscoveryAsync();
            await drive(ctx.Input);
            ctx.SetOutput(Unit.Default);
        });

        // First refresh: success, the dialog closes. (Progress<T> may deliver its reports after the
        // refresh returned, when the view model drops them, so they are checked in ProfileRefreshTests.)
        drive = async refresh => await refresh.RefreshSelectedCommand.Execute();
        await vm.RefreshActiveProfilesCommand.Execute();
        Assert.Equal("✓ All 1 profiles refreshed successfully", statuses.Last());
        Assert.True(closed);

        // The folder is gone: the row fails without candidates and the dialog stays open. Put back
        // under a new name, it is offered, and using it refreshes from there.
        string away = _tmp.Combine("away"), v2 = _tmp.Combine("mods", "Pack v2");
        // The folder is moved outside the mods folder, so no sibling search can find it and the
        // row has no candidates.
        Directory.Move(v1, away);
        drive = async refresh =>
        {
            var row = refresh.ProfilesToRefresh.Single();
            await refresh.RefreshSelectedCommand.Execute();
            Assert.Equal(("✗ Saved source path no longer exists", false, "Refresh complete: 0/1 succeeded"),
                (row.RefreshStatus, row.HasSourcePathCandidates, refresh.StatusMessage));
            Assert.False(closed);
            // Putting the folder back under mods with a new name makes the next refresh offer it.
            Directory.Move(away, v2);
            await refresh.RefreshSelectedCommand.Execute();
            var candidate = Assert.Single(row.SourcePathCandidates);
            Assert.Equal(v2, candidate.Path);
            await candidate.UseCommand.Execute();
        };
        await vm.RefreshActiveProfilesCommand.Execute();
        Assert.True(closed);
        Assert.Equal(v2, SavedProfile("Alpha").SourcePath);

        // A newer version beside it is suggested when the dialog opens; using it keeps the old path.
        string v3 = _tmp.Combine("mods", "Pack v3");
        // Copies the whole v2 tree to a newer-named sibling so version discovery sees the same
        // files.
        foreach (string file in Directory.GetFiles(v2, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(v2, v3))!);
            File.Copy(file, file.Replace(v2, v3));
        }
        drive = async refresh => await Assert.Single(refresh.ProfilesToRefresh.Single().SourcePathCandidates).UseCommand.Execute();
        await vm.RefreshActiveProfilesCommand.Execute();
        Assert.True(closed);
        Assert.Equal(v3, SavedProfile("Alpha").SourcePath);
        // Only v2, the path replaced by using the v3 candidate, is in the history. v1 is not.
        Assert.Equal([v2], SavedProfile("Alpha").SourcePathHistory);
    }

    [Fact]
    public async Task RefreshButtons_FollowWhichProfilesAreTicked()
    {
        var (provider, main) = await StartAsync(MakeSource("A", "Kits/Home.fifamod"));
        using var _ = provider;
        using var __ = main;
        var vm = provider.GetRequiredService<ChangeProfileViewModel>();
        static bool Enabled(System.Windows.Input.ICommand command) => command.CanExecute(null);
        var alpha = vm.AvailableProfiles[0];
        var seen = new List<bool> { Enabled(vm.RefreshActiveProfilesCommand) };
        alpha.IsSelected = false;
        seen.Add(Enabled(vm.RefreshActiveProfilesCommand));
        vm.AvailableProfiles[1].IsSelected = true; // Beta has no source folder to refresh from
        seen.Add(Enabled(vm.RefreshActiveProfilesCommand));
        alpha.IsSelected = true;
        seen.Add(Enabled(vm.RefreshActiveProfilesCommand));
        // The main window's refresh is enabled only while at least one ticked profile has a source
        // folder. Ticking Beta alone is not enough.
        Assert.Equal([true, false, false, true], seen);

        seen.Clear();
        vm.ShowRefreshDialogInteraction.RegisterHandler(async ctx =>
        {
            var refresh = ctx.Input;
            seen.Add(Enabled(refresh.RefreshSelectedCommand));
            // Inside the dialog, refresh needs at least one row ticked.
            await refresh.DeselectAllCommand.Execute();
            seen.Add(Enabled(refresh.RefreshSelectedCommand));
            refresh.ProfilesToRefresh[0].IsSelected = true;
            seen.Add(Enabled(refresh.RefreshSelectedCommand));
            ctx.SetOutput(Unit.Default);
        });
        await vm.RefreshActiveProfilesCommand.Execute();
        Assert.Equal([true, false, true], seen);
    }
}
