using FCModHub.Models;
using FCModHub.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace FCModHub.Tests;

public sealed class SmartSearchTests
{
    private readonly SmartSearchService _service = new(NullLogger<SmartSearchService>.Instance);

    private static List<ModOption> Options(params string[] names) => names.Select(n => new ModOption { Name = n }).ToList();

    /// <summary>
    /// "Stadium" matches three names and "Pack" matches two: "Stadium Pack Deluxe" and "Face Pack".
    /// </summary>
    private static readonly List<ModOption> Catalogue = Options(
        "Stadium Lights", "Stadium Nets", "Stadium Pack Deluxe", "Face Pack", "FC26 Boots Pro", "Boots Classic", "Boots Retro");

    [Theory]
    [InlineData("Stadium Pack v2.1 (2024)", "Stadium")]
    [InlineData("FC26 Boots", "Boots")]
    public async Task FindBestSearchTerm_PrefersADistinctiveTermOverCommonOnes(string modName, string expected) =>
        Assert.Equal(expected, await _service.FindBestSearchTermAsync(modName, Catalogue));

    [Fact]
    public async Task AnalyzeSearchTerms_CountsEveryTermButDropsVersionsAndNumbers()
    {
        var result = await _service.AnalyzeSearchTermsAsync("Stadium Pack v2.1 (2024)", Catalogue);
        Assert.Equal("Stadium", result.BestTerm);
        // "v2.1" and "(2024)" get no count at all.
        Assert.Equal(new Dictionary<string, int> { ["Stadium"] = 3, ["Pack"] = 2 }, result.TermResultCounts);
    }

    [Fact]
    public async Task FindBestSearchTerm_NoTermMatches_GivesTheFullName() =>
        Assert.Equal("Zebra Kits", await _service.FindBestSearchTermAsync("Zebra Kits", Catalogue));

    [Fact]
    public async Task FindBestSearchTerm_EveryTermTooBroad_CombinesTheTwoInNameOrder()
    {
        // Sixty names all match both terms, so each single term is too broad and the two are
        // joined in the order the mod name gives them.
        var many = Options(Enumerable.Range(0, 60).Select(i => $"Stadium Kits {i}").ToArray());
        Assert.Equal("Kits Stadium", await _service.FindBestSearchTermAsync("Kits Stadium", many));
    }

    /// <summary>
    /// Blank input gives an empty result even against a full catalogue, and a real name gives one
    /// against an empty catalogue.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("   ", true)]
    [InlineData("Stadium", false)]
    public async Task AnalyzeSearchTerms_EmptyInput_GivesAnEmptyResult(string modName, bool withOptions)
    {
        var result = await _service.AnalyzeSearchTermsAsync(modName, withOptions ? Catalogue : []);
        Assert.Null(result.BestTerm);
        Assert.Empty(result.TermResultCounts);
    }
}
