using System.Text.Json.Serialization;

namespace FCModHub.Models;

/// <summary>
/// A modder's project, read from and saved to profiles/&lt;name&gt;/profile.json. JsonPath and
/// LogoPath are found again at each load, so they are not written to the file.
/// </summary>
public class Profile
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Creator { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public int SortPriority { get; set; }
    public string Catalogue { get; set; } = string.Empty;
    public string CataloguePath { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public List<string> SourcePathHistory { get; set; } = new();
    /// <summary>
    /// The staged folder name under the staging root; empty when the profile is served from its
    /// source.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    public DateTime? LastRefreshed { get; set; }
    public List<SquadFile> SquadFiles { get; set; } = new();
    public SourceSignature? SourceSignature { get; set; }
    public SourceIdentity? SourceIdentity { get; set; }

    [JsonIgnore]
    public string JsonPath { get; set; } = string.Empty;

    [JsonIgnore]
    public string LogoPath { get; set; } = string.Empty;
}
