using System.Text.Json;
using FCModHub.Models;
using FCModHub.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace FCModHub.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    private readonly PathService _paths;

    public SettingsServiceTests() =>
        _paths = new PathService(NullLogger<PathService>.Instance, GameRegistry.Default, _tmp.Combine("data"), _tmp.Combine("templates"));

    public void Dispose() => _tmp.Dispose();

    private SettingsService NewService() => new(NullLogger<SettingsService>.Instance, _paths);

    /// <summary>
    /// Without a saved file, the game folder is empty and the temp and squad paths come from the
    /// game definition.
    /// </summary>
    private void AssertDefaults(AppSettings settings)
    {
        Assert.Equal(string.Empty, settings.FcGameFolderPath);
        Assert.Equal(_paths.Game.DefaultTempPath, settings.FcTempFolderPath);
        Assert.Equal(_paths.Game.DefaultSquadPath, settings.SquadFileLocationPath);
    }

    [Fact]
    public async Task SavedSettings_LoadInANewInstance()
    {
        var first = NewService();
        await first.LoadSettingsAsync();
        first.Settings.FcGameFolderPath = _tmp.Combine("game");
        first.Settings.FcTempFolderPath = _tmp.Combine("fc-temp");
        first.Settings.SelectedProfileNames = ["a", "b"];
        first.Settings.PresetExportFormat = PresetExportFormat.Json;
        first.Settings.DetectNewerSourceVersions = false;
        // TrySave reports success as a bool.
        Assert.True(await first.TrySaveSettingsAsync());

        var second = NewService();
        await second.LoadSettingsAsync();
        var s = second.Settings;
        Assert.Equal((_tmp.Combine("game"), _tmp.Combine("fc-temp"), PresetExportFormat.Json, false),
            (s.FcGameFolderPath, s.FcTempFolderPath, s.PresetExportFormat, s.DetectNewerSourceVersions));
        Assert.Equal(["a", "b"], s.SelectedProfileNames);
        // A save leaves no *.tmp files behind in the settings folder.
        Assert.Empty(Directory.GetFiles(_paths.SettingsDir, "*.tmp"));
    }

    [Fact]
    public async Task Load_MissingFile_CreatesItWithDefaults()
    {
        var service = NewService();
        await service.LoadSettingsAsync();

        AssertDefaults(service.Settings);
        // A missing file is not only defaulted in memory. The defaults are also written to disk.
        Assert.Equal(_paths.Game.DefaultTempPath,
            JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_paths.SettingsFile))!.FcTempFolderPath);
    }

    /// <summary>
    /// Both truncated JSON and a literal null, which deserializes to no object, count as unusable.
    /// </summary>
    [Theory]
    [InlineData("{ \"FcGameFolderPath\": ")]
    [InlineData("null")]
    public async Task Load_UnusableJson_FallsBackToDefaults_AndRewritesTheFile(string content)
    {
        File.WriteAllText(_paths.SettingsFile, content);
        var service = NewService();
        await service.LoadSettingsAsync();

        AssertDefaults(service.Settings);
        Assert.NotNull(JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_paths.SettingsFile)));
    }

    [Fact]
    public async Task ReleasePolicy_KeepsExperimentalFlagsOff_OnLoadAndSave()
    {
        // The experimental flags are forced off on load while ServiceBaseUrl is kept as read.
        File.WriteAllText(_paths.SettingsFile, "{\"Experimental\":{\"Enabled\":true,\"GameplayBuilderEnabled\":true,\"ServiceBaseUrl\":\"u\"}}");
        var service = NewService();
        await service.LoadSettingsAsync();
        Assert.Equal((false, false, "u"), (service.Settings.Experimental.Enabled, service.Settings.Experimental.GameplayBuilderEnabled, service.Settings.Experimental.ServiceBaseUrl));

        // Setting the flags in memory does not get them saved. Saving forces them off again.
        service.Settings.Experimental.Enabled = true;
        service.Settings.Experimental.GameplayBuilderEnabled = true;
        await service.SaveSettingsAsync();
        var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_paths.SettingsFile))!.Experimental;
        Assert.Equal((false, false), (saved.Enabled, saved.GameplayBuilderEnabled));
    }
}
