using System.Text.Json;
using FCModHub.Models;
using FCModHub.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace FCModHub.Tests;

/// <summary>
/// Profile refresh wired as App wires it: catalogue, storage, signature and source-path services.
/// </summary>
public sealed class ProfileRefreshTests : IDisposable
{
    /// <summary>
    /// Three .fifamod mod files, one squad file and one unrelated file. The signature counts only
    /// the three mod files.
    /// </summary>
    private static readonly string[] PackFiles =
        ["Kits/Home.fifamod", "Kits/Away.fifamod", "Faces/Star.fifamod", "Squads_2027", "readme.txt"];

    private readonly TempFolder _temp = new();
    private readonly string _mods;
    private readonly PathService _paths;
    private readonly SettingsService _settings;
    private readonly FileSystemService _fs = new();
    private readonly CatalogueService _catalogue;
    private readonly ModStorageService _storage;
    private readonly SourceSignatureService _signatures;
    private readonly SourcePathResolutionService _resolution;
    private readonly ProfileService _profiles;

    public ProfileRefreshTests()
    {
        _mods = _temp.Combine("mods");
        _paths = new PathService(NullLogger<PathService>.Instance, new GameDefinition(27),
            _temp.Combine("user"), _temp.Combine("templates"));
        _settings = new SettingsService(NullLogger<SettingsService>.Instance, _paths);
        _catalogue = new CatalogueService(NullLogger<CatalogueService>.Instance, _paths, _fs);
        _storage = new ModStorageService(_paths, _fs);
        _signatures = new SourceSignatureService(NullLogger<SourceSignatureService>.Instance, _fs);
        _resolution = new SourcePathResolutionService(
            NullLogger<SourcePathResolutionService>.Instance, _catalogue, _signatures, _fs);
        // The real services are wired together, with resolution sharing the same catalogue and
        // signature instances the profile service uses.
        _profiles = new ProfileService(NullLogger<ProfileService>.Instance, _paths, _settings, _fs, _catalogue,
            new SquadFileService(NullLogger<SquadFileService>.Instance, _fs), _resolution, _storage, _signatures);
    }

    public void Dispose() => _temp.Dispose();

    private string MakeSource(string name, params string[] files)
    {
        string dir = Path.Combine(_mods, name);
        Directory.CreateDirectory(dir);
        foreach (string file in files)
        {
            string path = Path.Combine(dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file);
        }
        return dir;
    }

    /// <summary>
    /// Writes profiles/Alpha/profile.json, refreshes it and returns it as the next load reads it.
    /// </summary>
    private async Task<Profile> RefreshNewProfileAsync(string sourcePath)
    {
        string dir = Directory.CreateDirectory(Path.Combine(_paths.ProfilesDir, "Alpha")).FullName;
        File.WriteAllText(Path.Combine(dir, "profile.json"), JsonSerializer.Serialize(
            new { Name = "Alpha", DisplayName = "Alpha", Creator = "Modder", SourcePath = sourcePath }));
        // Load, refresh, then load again, so the returned profile reflects what was saved to disk,
        // not the in-memory copy.
        await _profiles.LoadAvailableProfilesAsync();
        RefreshResult result = await _profiles.RefreshProfileAsync(_profiles.Profiles["Alpha"]);
        Assert.True(result.Success, result.Message);
        await _profiles.LoadAvailableProfilesAsync();
        return _profiles.Profiles["Alpha"];
    }

    [Fact]
    public async Task RefreshedProfileYieldsItsCatalogueAndModOptions()
    {
        Profile profile = await RefreshNewProfileAsync(MakeSource("Pack v1", PackFiles));

        Assert.Equal("Alpha.json", profile.Catalogue);
        List<ModOption> options = (await _profiles.GetModOptionsAsync("Alpha")).ToList();
        // Options are sorted by name, and the squad file and readme.txt are excluded.
        Assert.Equal(["Away", "Home", "Star"], options.Select(o => o.Name));
        Assert.All(options, o => Assert.Equal("Modder", o.Modder));
        // The lookup by "home" finds "Home", so name lookup ignores case.
        Assert.True((await _catalogue.GetIndexAsync(profile)).TryGetByName("home", out CatalogueItem home));
        // The category is the top-level folder of the relative path.
        Assert.Equal(("Kits/Home.fifamod", "Kits"), (home.RelativePath, home.Category));
        Assert.Equal("Squads_2027", Assert.Single(profile.SquadFiles).Name);
        Assert.Equal(3, profile.SourceSignature?.FileCount);
        Assert.False(string.IsNullOrEmpty(profile.SourceIdentity?.SourceId));
        Assert.False(await _profiles.IsProfileConfigurationRequiredAsync(profile));
    }

    [Fact]
    public async Task RefreshingSeveralProfilesReportsEachStepOfTheProfileInProgress()
    {
        Profile profile = await RefreshNewProfileAsync(MakeSource("Pack v1", PackFiles));
        var reports = new Reports();

        RefreshResult result = Assert.Single(await _profiles.RefreshMultipleProfilesAsync([profile], reports));

        Assert.True(result.Success);
        // The service relays through Progress<T>, which posts each report to the thread pool.
        for (int wait = 0; wait < 100 && !reports.Items.Any(r => r.StatusMessage.StartsWith("✓")); wait++)
            await Task.Delay(20);
        Assert.All(reports.Items, report => Assert.Equal(("Alpha", 1), (report.CurrentProfile!.Name, report.TotalCount)));
        Assert.Contains(reports.Items, report => report.StatusMessage == "Generating catalogue for Alpha...");
    }

    private sealed class Reports : IProgress<RefreshProgress>
    {
        public System.Collections.Concurrent.ConcurrentQueue<RefreshProgress> Items { get; } = new();
        public void Report(RefreshProgress value) => Items.Enqueue(value);
    }

    [Fact]
    public async Task MissingSourceFailsAndARenamedSiblingIsOfferedOrAutoResolved()
    {
        string source = MakeSource("Pack v1", PackFiles);
        Profile profile = await RefreshNewProfileAsync(source);
        string elsewhere = _temp.Combine("elsewhere");
        // Moved outside the mods folder, the source cannot be found by searching its old parent,
        // so there are no candidates.
        Directory.Move(source, elsewhere);

        RefreshResult missing = await _profiles.RefreshProfileAsync(profile);
        Assert.False(missing.Success);
        Assert.Equal("Saved source path no longer exists", missing.Message);
        Assert.Empty(missing.SourcePathCandidates);

        // Back under mods with a new name, the folder is matched by its marker.
        string renamed = Path.Combine(_mods, "Pack v1 (renamed)");
        Directory.Move(elsewhere, renamed);
        _settings.Settings.AutoResolveRenamedSourceFolders = false;
        RefreshResult offered = await _profiles.RefreshProfileAsync(profile);
        Assert.False(offered.Success);
        Assert.Equal("Saved source path no longer exists. Choose a matching folder below.", offered.Message);
        Assert.Equal((renamed, SourcePathResolutionMethod.Marker),
            (offered.SourcePathCandidates[0].Path, offered.SourcePathCandidates[0].Method));

        _settings.Settings.AutoResolveRenamedSourceFolders = true;
        Assert.True((await _profiles.RefreshProfileAsync(profile)).Success);
        // Auto-resolve updates the passed profile's SourcePath in place.
        Assert.Equal(renamed, profile.SourcePath);
    }

    [Fact]
    public async Task AutoResolvesOnlyWhenExactlyOneFolderMatchesTheSavedSource()
    {
        string source = MakeSource("Pack v1", PackFiles);
        Profile profile = await RefreshNewProfileAsync(source);
        // The original is deleted and two siblings are made: a full copy and a partial one that
        // holds just one file. Only the full copy resolves.
        Directory.Delete(source, true);
        string copyA = MakeSource("Copy A", PackFiles);
        MakeSource("Partial", "Kits/Home.fifamod");

        SourcePathResolutionResult one = await _resolution.ResolveAsync(profile);
        Assert.Equal((SourcePathResolutionStatus.AutoResolved, copyA), (one.Status, one.ResolvedPath));
        Assert.Equal([SourcePathResolutionMethod.CatalogueFingerprint, SourcePathResolutionMethod.SiblingSearch],
            one.Candidates.Select(c => c.Method));

        // A second full copy makes the match ambiguous, so nothing is auto-resolved and three
        // candidates need confirmation.
        MakeSource("Copy B", PackFiles);
        SourcePathResolutionResult two = await _resolution.ResolveAsync(profile);
        Assert.Equal((SourcePathResolutionStatus.CandidateConfirmationRequired, null, 3),
            (two.Status, two.ResolvedPath, two.Candidates.Count));
    }

    [Fact]
    public async Task VersionDiscoveryOffersOnlyNewerRelatedVersionFolders()
    {
        // The profile is at v1.2. v1.10 is newer when versions are compared numerically (10 > 2).
        // v1.1 is older, "Pack v2" shares no files, and "Other v3" has a different base name.
        Profile profile = await RefreshNewProfileAsync(MakeSource("Pack v1.2", PackFiles));
        MakeSource("Pack v1.10", "Kits/Home.fifamod", "Kits/Away.fifamod", "New/Extra.fifamod");
        MakeSource("Pack v1.1", PackFiles);
        MakeSource("Pack v2", "Other/Unrelated.fifamod");
        MakeSource("Other v3", PackFiles);

        SourcePathResolutionResult result = await _resolution.DiscoverVersionMigrationCandidatesAsync(profile);

        Assert.Equal(SourcePathResolutionStatus.CandidateConfirmationRequired, result.Status);
        SourcePathCandidate candidate = Assert.Single(result.Candidates);
        // Distance 8 is the minor-version gap: 10 − 2.
        Assert.Equal(("v1.10", 8, SourcePathResolutionMethod.VersionDiscovery),
            (candidate.VersionLabel, candidate.VersionDistance, candidate.Method));
    }

    [Fact]
    public async Task SignatureIgnoresLocationAndOtherFilesButChangesWithAModFile()
    {
        string a = MakeSource("A", PackFiles), b = MakeSource("B", PackFiles);
        // Two folders at different locations with identical mod files share a fingerprint.
        string fingerprint = (await _signatures.ComputeAsync(a)).Fingerprint;

        // Editing a non-mod file leaves the fingerprint unchanged. Editing a .fifamod changes it.
        File.AppendAllText(Path.Combine(b, "readme.txt"), "edit");
        Assert.Equal(fingerprint, (await _signatures.ComputeAsync(b)).Fingerprint);
        File.AppendAllText(Path.Combine(b, "Kits", "Home.fifamod"), "edit");
        Assert.NotEqual(fingerprint, (await _signatures.ComputeAsync(b)).Fingerprint);
    }

    /// <summary>
    /// A staged folder name wins over SourcePath. "My/Pack" becomes "My_Pack" under the options
    /// folder. With both empty there is no root, and mod paths come back as an empty string.
    /// </summary>
    [Theory]
    [InlineData("/mods/src", "", ModContentRootKind.Source)]
    [InlineData("/mods/src", "My/Pack", ModContentRootKind.Staged)]
    [InlineData("", "", null)]
    public void StagedFolderNameTakesPrecedenceOverSourcePath(string sourcePath, string stagedName, ModContentRootKind? kind)
    {
        var profile = new Profile { Creator = "Modder", SourcePath = sourcePath, Path = stagedName };
        var item = new CatalogueItem { Name = "Home", RelativePath = "Kits/Home.fifamod" };
        string? expectedRoot = kind switch
        {
            ModContentRootKind.Source => sourcePath,
            ModContentRootKind.Staged => Path.Combine(_paths.OptionsDir, "My_Pack"),
            _ => null,
        };

        ModContentRoot? root = _storage.ResolveContentRoot(profile);

        Assert.Equal((kind, expectedRoot), (root?.Kind, root?.Path));
        Assert.Equal(expectedRoot == null ? string.Empty : Path.Combine(expectedRoot, "Kits", "Home.fifamod"),
            _storage.ResolveModPath(profile, item));
    }
}
