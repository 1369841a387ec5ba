using System;
using System.IO;
using Avalonia.Styling;

namespace FCModHub.Theme;

/// <summary>
/// Remembers the light or dark choice made with the main window's theme switch, in a small text
/// file under <see cref="GameRegistry.UserDataRoot"/>, so the next start opens in the same theme.
/// </summary>
public static class AppearancePreference
{
    private const string FileName = "appearance.txt";

    /// <summary>
    /// Light or Dark as last saved. A missing, unreadable or unknown file gives
    /// <see cref="ThemeVariant.Default"/>, which follows the system theme.
    /// </summary>
    public static ThemeVariant Load() => Load(GameRegistry.UserDataRoot);

    /// <summary>
    /// Saves Light or Dark; any other variant is stored as the default. A failed write is logged
    /// and the running theme is kept, since only the next start is affected.
    /// </summary>
    public static void Save(ThemeVariant variant) => Save(variant, GameRegistry.UserDataRoot);

    internal static ThemeVariant Load(string userDataRoot)
    {
        try
        {
            var key = File.ReadAllText(Path.Combine(userDataRoot, FileName)).Trim();
            if (string.Equals(key, "Dark", StringComparison.OrdinalIgnoreCase))
            {
                return ThemeVariant.Dark;
            }

            if (string.Equals(key, "Light", StringComparison.OrdinalIgnoreCase))
            {
                return ThemeVariant.Light;
            }

            return ThemeVariant.Default;
        }
        catch (IOException) { return ThemeVariant.Default; }
        catch (UnauthorizedAccessException) { return ThemeVariant.Default; }
    }

    internal static void Save(ThemeVariant variant, string userDataRoot)
    {
        var key = variant == ThemeVariant.Dark ? "Dark"
            : variant == ThemeVariant.Light ? "Light"
            : "Default";
        try
        {
            Directory.CreateDirectory(userDataRoot);
            File.WriteAllText(Path.Combine(userDataRoot, FileName), key);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(exception, "Could not save the theme choice");
        }
    }
}
