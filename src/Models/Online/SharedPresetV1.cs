/*
 * The v1 preset payload sent when sharing and returned when resolving.
 */
using System.Text.Json.Serialization;

namespace FCModHub.Models.Online;

/// <summary>
/// Canonical v1 preset payload.
/// </summary>
public sealed record SharedPresetV1
{
    /// <summary>
    /// These lack the required keyword, so C# callers may omit them and get empty defaults, yet
    /// JSON input must still contain each.
    /// </summary>
    [JsonPropertyName("name")]        [JsonRequired] public string Name        { get; init; } = string.Empty;
    [JsonPropertyName("curator")]     [JsonRequired] public string Curator     { get; init; } = string.Empty;
    [JsonPropertyName("description")] [JsonRequired] public string Description { get; init; } = string.Empty;
    [JsonPropertyName("options")]     [JsonRequired] public IReadOnlyList<SharedModOptionV1> Options { get; init; } = Array.Empty<SharedModOptionV1>();
}
