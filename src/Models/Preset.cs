namespace FCModHub.Models;

/// <summary>
/// A named, ordered set of mod options, saved as a preset file and exported as YAML or JSON.
/// </summary>
public class Preset
{
    public string Name { get; set; } = string.Empty;
    public string Curator { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string TargetFmmProfile { get; set; } = string.Empty;
    public List<ModOption> Options { get; set; } = new();
}
