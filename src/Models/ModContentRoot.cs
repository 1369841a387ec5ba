using FCModHub.Services;

namespace FCModHub.Models;

/// <summary>
/// The folder that a profile's catalogue paths resolve under.
/// </summary>
public sealed record ModContentRoot(ModContentRootKind Kind, string Path)
{
    public bool Exists => Directory.Exists(Path);
}
