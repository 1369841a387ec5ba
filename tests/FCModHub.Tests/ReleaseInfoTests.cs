using System.Text.Json;

namespace FCModHub.Tests;

public class ReleaseInfoTests
{
    [Fact]
    public void ReleaseInfoPrintsOnlyTheJsonDescription()
    {
        // Console.Out is restored in finally so a throwing Main does not leave later tests writing
        // into this buffer.
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Program.Main(["--release-info"]);
        }
        finally
        {
            Console.SetOut(original);
        }

        // The entire output is parsed as one JSON document, so any extra printed text fails the
        // test.
        using var json = JsonDocument.Parse(output.ToString());
        var root = json.RootElement;
        Assert.Equal("FC Mod Hub", root.GetProperty("Name").GetString());
        Assert.Equal(AppInfo.Version, root.GetProperty("AppVersion").GetString());
        Assert.Equal("FCModHub", root.GetProperty("Executable").GetString());
        Assert.Equal("FC27", root.GetProperty("DefaultGame").GetString());
        Assert.Equal(["FC27"], root.GetProperty("SupportedGames").EnumerateArray().Select(game => game.GetString()));
        Assert.False(root.GetProperty("ExperimentalFeaturesAvailable").GetBoolean());
    }
}
