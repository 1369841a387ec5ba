/*
 * Immutable record that System.Text.Json maps to a snake_case JSON object. Deserializing throws a
 * JsonException when any [JsonRequired] key is absent, so the string.Empty defaults only appear on
 * instances built in code.
 */
namespace FCModHub.Models.Gameplay;

using System.Text.Json.Serialization;

public sealed record GameplayEvidence
{
    [JsonPropertyName("evidence_id")]
    [JsonRequired]
    public string EvidenceId { get; init; } = string.Empty;

    [JsonPropertyName("kind")]
    [JsonRequired]
    public string Kind { get; init; } = string.Empty;

    [JsonPropertyName("relative_path")]
    [JsonRequired]
    public string RelativePath { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    [JsonRequired]
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>
    /// The three optional locators stay null when their keys are absent, and they are left out of
    /// written JSON while null, so a round trip does not add them.
    /// </summary>
    [JsonPropertyName("pages")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? Pages { get; init; }

    [JsonPropertyName("line_start")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LineStart { get; init; }

    [JsonPropertyName("line_end")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LineEnd { get; init; }

    [JsonPropertyName("note")]
    [JsonRequired]
    public string Note { get; init; } = string.Empty;
}
