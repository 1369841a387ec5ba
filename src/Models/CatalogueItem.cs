namespace FCModHub.Models;

/// <summary>
/// One entry of a profile catalogue file: a mod and its path relative to the content root.
/// </summary>
public class CatalogueItem
{
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public bool Separator { get; set; }
}
