namespace FCModHub.Models;

/// <summary>
/// A squad file found in a profile's source folder; Path is relative to it, with '/' separators.
/// </summary>
public class SquadFile
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
}
