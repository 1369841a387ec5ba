using System.Globalization;
using Avalonia.Media;
using Avalonia.Styling;
using FCModHub.Converters;
using FCModHub.Models;
using FCModHub.Theme;

namespace FCModHub.Tests;

public sealed class ThemeAndConverterTests : IDisposable
{
    /// <summary>
    /// A unique folder per instance. The preference is saved beneath it, never in the real user
    /// profile.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("theme-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void AppearancePreference_ReadsBackTheLastSavedChoice_AndFollowsTheSystemWithoutOne()
    {
        var folder = Path.Combine(_root, "FCModHub");
        // With nothing saved, Load returns Default, meaning the system theme is followed.
        Assert.Equal(ThemeVariant.Default, AppearancePreference.Load(folder));

        AppearancePreference.Save(ThemeVariant.Dark, folder);
        Assert.Equal(ThemeVariant.Dark, AppearancePreference.Load(folder));
        AppearancePreference.Save(ThemeVariant.Light, folder);
        Assert.Equal(ThemeVariant.Light, AppearancePreference.Load(folder));
    }

    /// <summary>
    /// Only NotFound shows the search button. A null status looks the same as Unknown.
    /// </summary>
    [Theory]
    [InlineData(ModStatus.Copied, "✔", "#FF1E8E3E", "#FF6CCB8A", false)]
    [InlineData(ModStatus.NotFound, "✖", "#FFC42B1C", "#FFFF7B72", true)]
    [InlineData(ModStatus.Error, "⚠", "#FFC75A00", "#FFFFB35C", false)]
    [InlineData(ModStatus.Unknown, "❓", "#FF6B6B6B", "#FFA0A0A0", false)]
    [InlineData(null, "❓", "#FF6B6B6B", "#FFA0A0A0", false)]
    public void StatusConverters_GiveEachStatusItsIconThemedColourAndSearchButton(
        ModStatus? status, string icon, string light, string dark, bool searchVisible)
    {
        var culture = CultureInfo.InvariantCulture;
        Assert.Equal(icon, new StatusToIconConverter().Convert(status, typeof(string), null, culture));
        Assert.Equal(searchVisible, new StatusToNotFoundVisibilityConverter().Convert(status, typeof(bool), null, culture));

        var colour = new StatusToColorConverter();
        // The colour converter takes two values, the status and the theme variant, and gives a
        // different colour for light and dark.
        Assert.Equal(Color.Parse(light), Brush(colour.Convert([status, ThemeVariant.Light], typeof(IBrush), null, culture)));
        Assert.Equal(Color.Parse(dark), Brush(colour.Convert([status, ThemeVariant.Dark], typeof(IBrush), null, culture)));
    }

    /// <summary>
    /// Fails unless the converter returned a solid brush, then compares just its colour.
    /// </summary>
    private static Color Brush(object? value) => Assert.IsAssignableFrom<ISolidColorBrush>(value).Color;
}
