/*
 * These tests check GameDefinition for edition 27 and GameRegistry's remembered game selection.
 * They cover the names derived from the edition number, FMM key matching, and detecting another
 * edition in a path. They also cover migrating old default folders to this edition and the
 * selected-game.txt file that GameRegistry writes and reads back.
 */
namespace FCModHub.Tests;

public sealed class GameDefinitionTests : IDisposable
{
    private static readonly GameDefinition Fc27 = new(27);
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// P swaps '/' for the platform separator so the same inline data runs on Windows and Unix.
    /// </summary>
    private static string P(string path) => path.Replace('/', Path.DirectorySeparatorChar);

    [Fact]
    public void Names_FollowTheEdition() =>
        Assert.Equal(("FC27", "EA SPORTS FC 27", "FC27.exe"), (Fc27.FmmKey, Fc27.FolderName, Fc27.ExecutableName));

    /// <summary>
    /// A blank key matches any edition; case is ignored, but an inner space ("FC 27") makes a
    /// mismatch.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("  ", true)]
    [InlineData("FC27", true)]
    [InlineData("fc27", true)]
    [InlineData("FC26", false)]
    [InlineData("FC 27", false)]
    public void Matches_TheFmmKeyIgnoringCase_OrABlankKey(string key, bool expected) =>
        Assert.Equal(expected, Fc27.Matches(key));

    /// <summary>
    /// A whole segment must name another edition: "FC 25" and "FC26.exe" count, while "FC260",
    /// "MyFC26Mods" and edition 27's own folder do not.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Games\EA SPORTS FC 26\Data", true)]
    [InlineData("/games/fc26/FC26.exe", true)]
    [InlineData("/games/FC 25", true)]
    [InlineData(@"C:\Games\EA SPORTS FC 27\FC27.exe", false)]
    [InlineData("/games/FC260", false)]
    [InlineData("/games/MyFC26Mods", false)]
    [InlineData("", false)]
    public void IsOtherGamePath_NamesAnotherEditionInAnySegment(string path, bool expected) =>
        Assert.Equal(expected, Fc27.IsOtherGamePath(path));

    /// <summary>
    /// Local data is "/ld" and temp is "/tmp/". A squad path moves an old "/ld/EA SPORTS FC
    /// 26/settings" to FC 27. A non-squad path moves an old folder under "/ld/Temp" or "/tmp",
    /// matched ignoring case, to "/tmp/EA SPORTS FC 27". Each kind leaves the other's defaults,
    /// custom paths and current paths untouched, and a blank path gives "".
    /// </summary>
    [Theory]
    [InlineData(false, "/ld/Temp/EA SPORTS FC 25", "/tmp/EA SPORTS FC 27")]
    [InlineData(false, "/ld/Temp/EA SPORTS FC 27", "/tmp/EA SPORTS FC 27")]
    [InlineData(false, "/tmp/ea sports fc 26/", "/tmp/EA SPORTS FC 27")]
    [InlineData(false, "/tmp/EA SPORTS FC 27/", "/tmp/EA SPORTS FC 27/")]
    [InlineData(false, "/ld/EA SPORTS FC 26/settings", "/ld/EA SPORTS FC 26/settings")]
    [InlineData(true, "/ld/EA SPORTS FC 25/settings/", "/ld/EA SPORTS FC 27/settings")]
    [InlineData(true, "/ld/EA SPORTS FC 26/settings", "/ld/EA SPORTS FC 27/settings")]
    [InlineData(true, "/tmp/EA SPORTS FC 26", "/tmp/EA SPORTS FC 26")]
    [InlineData(true, "/mine/squads/", "/mine/squads/")]
    [InlineData(false, "  ", "")]
    public void MigrateDefaultPath_ReplacesOnlyOldDefaults(bool squad, string path, string expected) =>
        Assert.Equal(P(expected), Fc27.MigrateDefaultPath(P(path), squad, P("/ld"), P("/tmp/")));

    [Theory]
    [InlineData(null)]
    [InlineData("FC99")]
    [InlineData("")]
    public void ReadSelection_MissingOrUnknown_FallsBackToTheFirstGame(string? stored)
    {
        // With null no selection file is written, covering a first run.
        if (stored != null) File.WriteAllText(_tmp.Combine("selected-game.txt"), stored);
        var registry = new GameRegistry(_tmp.Root, [new GameDefinition(27), new GameDefinition(28)]);
        Assert.Equal(27, registry.ReadSelection().Edition);
    }

    [Fact]
    public void Remember_IsReadBackByANewInstance()
    {
        // The root does not exist yet, so Remember must create it before writing the selection
        // file.
        var root = _tmp.Combine("not-yet-created");
        new GameRegistry(root, [new GameDefinition(27), new GameDefinition(28)]).Remember(new GameDefinition(28));
        Assert.Equal(28, new GameRegistry(root, [new GameDefinition(27), new GameDefinition(28)]).ReadSelection().Edition);
        Assert.Equal(["selected-game.txt"], Directory.GetFiles(root).Select(Path.GetFileName));
    }

    [Fact]
    public void Remember_UnsupportedGame_Throws_AndWritesNothing()
    {
        var registry = new GameRegistry(_tmp.Root, [new GameDefinition(27)]);
        // Edition 26 is not among the registry's games, so Remember throws and leaves the root
        // empty.
        Assert.Throws<ArgumentException>(() => registry.Remember(new GameDefinition(26)));
        Assert.Empty(Directory.GetFileSystemEntries(_tmp.Root));
    }
}
