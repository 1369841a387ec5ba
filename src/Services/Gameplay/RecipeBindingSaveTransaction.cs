/*
 * Holds the state captured before a preset's bindings are saved, including the previous target
 * bytes and paths.
 */
namespace FCModHub.Services.Gameplay;

public sealed class RecipeBindingSaveTransaction
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create a transaction.
    /// </summary>
    internal RecipeBindingSaveTransaction(
        string presetKey,
        string presetFingerprint,
        string? targetPath,
        byte[]? previousTargetBytes,
        IReadOnlyList<string> previousPaths)
    {
        PresetKey = presetKey;
        PresetFingerprint = presetFingerprint;
        TargetPath = targetPath;
        PreviousTargetBytes = previousTargetBytes;
        PreviousPaths = previousPaths;
    }

    internal string PresetKey { get; }
    public string PresetFingerprint { get; }
    /// <summary>
    /// A null target path means there are no bindings.
    /// </summary>
    public bool HasBindings => TargetPath != null;
    internal string? TargetPath { get; }
    internal byte[]? PreviousTargetBytes { get; }
    internal IReadOnlyList<string> PreviousPaths { get; }
    /// <summary>
    /// Starts false.
    /// </summary>
    internal bool IsCompleted { get; set; }
}
