/*
 * Immutable record for one JSON option entry. Every key is required on deserialization, and the
 * nested file object must carry its own required keys, so a gap at either level throws a
 * JsonException.
 */
namespace FCModHub.Models.Gameplay;

using System.Text.Json.Serialization;

public sealed record GameplayOption
{
    [JsonPropertyName("option_id")]
    [JsonRequired]
    public string OptionId { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    [JsonRequired]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("display_name")]
    [JsonRequired]
    public string DisplayName { get; init; } = string.Empty;

    [JsonPropertyName("summary")]
    [JsonRequired]
    public string Summary { get; init; } = string.Empty;

    [JsonPropertyName("role")]
    [JsonRequired]
    public string Role { get; init; } = string.Empty;

    [JsonPropertyName("file")]
    [JsonRequired]
    public GameplayFile File { get; init; } = new GameplayFile();

    /// <summary>
    /// Plain strings; nothing in this record checks that they match any other identifier.
    /// </summary>
    [JsonPropertyName("evidence_refs")]
    [JsonRequired]
    public IReadOnlyList<string> EvidenceRefs { get; init; } = Array.Empty<string>();
}
