using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FCModHub;

/// <summary>Knows FC 27 today and keeps the eventual FC 28 entry additive.</summary>
public sealed class GameRegistry
{
    /// <summary>The only game currently supported by CI, validation, and releases.</summary>
    public static GameDefinition Default => Supported[0];

    private readonly string _selectionFile;

    public static string UserDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FCModHub");

    /// <summary>Supported FC editions, oldest to newest.</summary>
    public static IReadOnlyList<GameDefinition> Supported { get; } = Array.AsReadOnly(
        new[]
        {
            new GameDefinition(27)
        });

    public GameRegistry() : this(UserDataRoot, Supported) { }

    internal GameRegistry(string userDataRoot, IReadOnlyList<GameDefinition> games)
    {
        _selectionFile = Path.Combine(userDataRoot, "selected-game.txt");
        Games = games;
    }

    public IReadOnlyList<GameDefinition> Games { get; }

    /// <summary>The last selected game. A missing or unreadable file remembers none.</summary>
    public GameDefinition ReadSelection()
    {
        try
        {
            // A missing file or folder throws FileNotFoundException or DirectoryNotFoundException,
            // both IOExceptions, so a first launch gets Games[0].
            string key = File.ReadAllText(_selectionFile).Trim();
            // An empty or unknown key also falls back to Games[0], so Games must not be empty.
            return Games.FirstOrDefault(game =>
                string.Equals(game.FmmKey, key, StringComparison.OrdinalIgnoreCase)) ?? Games[0];
        }
        catch (IOException) { return Games[0]; }
        catch (UnauthorizedAccessException) { return Games[0]; }
    }

    /// <summary>Persists the explicit selection so the next launch starts on that page.</summary>
    public void Remember(GameDefinition game)
    {
        // Record equality means any GameDefinition whose Edition is listed passes.
        if (!Games.Contains(game))
            throw new ArgumentException("Select a supported game.", nameof(game));

        Directory.CreateDirectory(Path.GetDirectoryName(_selectionFile)!);
        // The key is written to a uniquely named file beside the target and then moved over it, so
        // the selection file never holds a half-written key.
        string tempFile = _selectionFile + "." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(tempFile, game.FmmKey);
            File.Move(tempFile, _selectionFile, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, and File.Delete ignores a missing
            // file.
            File.Delete(tempFile);
        }
    }
}
