using System.Text.Json.Serialization;
using FCModHub.Services.Gameplay;
using YamlDotNet.Serialization;

namespace FCModHub.Models;

/// <summary>
/// One row of a preset or a profile catalogue: a mod, or a separator whose Tag is its label.
/// Status, SourcePath and StatusDetail are filled when a preset is processed against the active
/// profiles, and the recipe binding lives in its own sidecar, so none of them is written to the
/// preset file.
/// </summary>
public class ModOption
{
    public string Name { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public bool Separator { get; set; }
    public string? Tag { get; set; }
    public string? Modder { get; set; }

    [JsonIgnore]
    [YamlIgnore]
    public RecipeFileBinding? RecipeBinding { get; set; }

    [JsonIgnore]
    [YamlIgnore]
    public ModStatus Status { get; set; }

    [JsonIgnore]
    [YamlIgnore]
    public string? SourcePath { get; set; }

    [JsonIgnore]
    [YamlIgnore]
    public string StatusDetail { get; set; } = string.Empty;

    [JsonIgnore]
    [YamlIgnore]
    public string DisplayLabel => Separator ? (Tag ?? string.Empty) : Name;
}
