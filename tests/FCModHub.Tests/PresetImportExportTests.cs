/*
 * Exercises the preset import/export service over a fake clipboard and a temp folder: round trips
 * in YAML and JSON through a file, a string and the clipboard, format detection, and how nameless,
 * blank, missing or clipboard-unavailable input is reported. AssertSame compares the header fields
 * and each option's fields as tuples, so a round trip must keep option order and every compared
 * field.
 */
using FCModHub.Models;
using FCModHub.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace FCModHub.Tests;

public sealed class PresetImportExportTests : IDisposable
{
    private sealed class FakeClipboard : IClipboardService
    {
        /// <summary>
        /// Setting IsAvailable to false simulates a clipboard that cannot be used; Text holds
        /// whatever was last set.
        /// </summary>
        public bool IsAvailable { get; set; } = true;
        public string? Text { get; set; }
        public Task<string?> GetTextAsync() => Task.FromResult(Text);
        public Task SetTextAsync(string text) { Text = text; return Task.CompletedTask; }
    }

    private readonly TempFolder _tmp = new();
    private readonly FakeClipboard _clipboard = new();
    private readonly PresetImportExportService _service;

    public PresetImportExportTests() =>
        _service = new PresetImportExportService(NullLogger<PresetImportExportService>.Instance, _clipboard);

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// The description spans two lines and contains a colon, and the separator option has no name;
    /// both need to survive YAML and JSON unchanged.
    /// </summary>
    private static Preset Sample() => new()
    {
        Name = "Career Pack",
        Curator = "Ana",
        Description = "Line one\nline: two",
        TargetFmmProfile = "Career",
        Options =
        [
            new ModOption { Separator = true, Tag = "Kits" },
            new ModOption { Name = "Kit Mod", Category = "Kits", Comment = "c", Modder = "Bob" },
        ],
    };

    private static void AssertSame(Preset expected, Preset? actual)
    {
        Assert.NotNull(actual);
        Assert.Equal((expected.Name, expected.Curator, expected.Description, expected.TargetFmmProfile),
            (actual.Name, actual.Curator, actual.Description, actual.TargetFmmProfile));
        Assert.Equal(
            expected.Options.Select(o => (o.Name, o.Category, o.Comment, o.Separator, o.Tag, o.Modder)),
            actual.Options.Select(o => (o.Name, o.Category, o.Comment, o.Separator, o.Tag, o.Modder)));
    }

    [Theory]
    [InlineData(PresetExportFormat.Yaml)]
    [InlineData(PresetExportFormat.Json)]
    public async Task Preset_RoundTripsThroughFile(PresetExportFormat format)
    {
        // The .txt extension says nothing about the format, so export takes it from the argument
        // and import must detect it from the content.
        var file = _tmp.Combine("preset.txt");
        await _service.ExportPresetToFileAsync(Sample(), file, format);
        AssertSame(Sample(), await _service.ImportPresetFromFileAsync(file));
    }

    [Theory]
    [InlineData(PresetExportFormat.Yaml)]
    [InlineData(PresetExportFormat.Json)]
    public async Task Preset_RoundTripsThroughString_AndItsFormatIsDetected(PresetExportFormat format)
    {
        var text = await _service.ExportPresetToStringAsync(Sample(), format);
        Assert.True(_service.IsValidPresetContent(text, out var detected));
        Assert.Equal(format, detected);
        AssertSame(Sample(), await _service.ImportPresetFromStringAsync(text, "x"));
    }

    /// <summary>
    /// JSON is tried first, so a brace-delimited object that is also YAML is reported as Json. The
    /// name key is accepted in either case, and unknown keys are tolerated. A missing or empty
    /// name, unclosed YAML or blank text is rejected, and when content is rejected the detected
    /// format stays Json.
    /// </summary>
    [Theory]
    [InlineData("{\"name\": \"A\"}", true, PresetExportFormat.Json)] // also valid YAML flow syntax
    [InlineData("{\"Name\": \"A\", \"extra\": 1}", true, PresetExportFormat.Json)]
    [InlineData("name: A\ncurator: B", true, PresetExportFormat.Yaml)]
    [InlineData("name: A\nunknownKey: 1", true, PresetExportFormat.Yaml)]
    [InlineData("{\"Curator\": \"B\"}", false, PresetExportFormat.Json)]
    [InlineData("{\"Name\": \"\"}", false, PresetExportFormat.Json)]
    [InlineData("curator: B", false, PresetExportFormat.Json)]
    [InlineData("name: [unclosed", false, PresetExportFormat.Json)]
    [InlineData("   ", false, PresetExportFormat.Json)]
    public void IsValidPresetContent_NeedsANamedPreset_AndTriesJsonFirst(string content, bool valid, PresetExportFormat format)
    {
        // detected is compared in every case, including rejected input.
        Assert.Equal(valid, _service.IsValidPresetContent(content, out var detected));
        Assert.Equal(format, detected);
    }

    [Fact]
    public async Task Import_CamelCaseJson_Loads()
    {
        var preset = await _service.ImportPresetFromStringAsync(
            "{\"name\":\"A\",\"curator\":\"B\",\"options\":[{\"name\":\"M\",\"modder\":\"Z\",\"separator\":false}]}", "a.json");
        Assert.NotNull(preset);
        Assert.Equal(("A", "B"), (preset.Name, preset.Curator));
        Assert.Equal(("M", "Z"), (preset.Options.Single().Name, preset.Options.Single().Modder));
    }

    [Fact]
    public async Task Import_ContentThatIsNotAPreset_GivesNull_AndBlankContentThrows()
    {
        // Content that parses but has no name gives null, while blank content throws
        // ArgumentException.
        Assert.Null(await _service.ImportPresetFromStringAsync("curator: B", "x.yaml"));
        await Assert.ThrowsAsync<ArgumentException>(() => _service.ImportPresetFromStringAsync(" ", "x.yaml"));
    }

    [Fact]
    public async Task ImportFromFile_MissingFile_GivesNull() =>
        Assert.Null(await _service.ImportPresetFromFileAsync(_tmp.Combine("missing.yaml")));

    [Fact]
    public async Task Preset_RoundTripsThroughClipboard()
    {
        await _service.ExportPresetToClipboardAsync(Sample(), PresetExportFormat.Yaml);
        AssertSame(Sample(), await _service.ImportPresetFromClipboardAsync());

        // Whitespace on the clipboard gives null, unlike the string import, which throws.
        _clipboard.Text = "  ";
        Assert.Null(await _service.ImportPresetFromClipboardAsync());
    }

    [Fact]
    public async Task Clipboard_Unavailable_ThrowsInvalidOperation()
    {
        // When the clipboard is unavailable, both directions throw and nothing is written to it.
        _clipboard.IsAvailable = false;
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ExportPresetToClipboardAsync(Sample(), PresetExportFormat.Json));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.ImportPresetFromClipboardAsync());
        Assert.Null(_clipboard.Text);
    }
}
