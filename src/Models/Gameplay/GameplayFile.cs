/*
 * Immutable record for one JSON file entry; all three snake_case keys are required, so
 * deserializing an object that lacks any of them throws.
 */
namespace FCModHub.Models.Gameplay;

using System.Text.Json.Serialization;

public sealed record GameplayFile
{
    [JsonPropertyName("relative_path")]
    [JsonRequired]
    public string RelativePath { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    [JsonRequired]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("size_bytes")]
    [JsonRequired]
    public long SizeBytes { get; init; }
}
