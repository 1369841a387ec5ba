/*
 * Immutable record that System.Text.Json reads and writes as one snake_case object. Every property
 * is [JsonRequired], so a missing key throws a JsonException, while the empty defaults apply only
 * to instances created in code.
 */
namespace FCModHub.Models.Gameplay;

using System.Text.Json.Serialization;

public sealed record GameplayGenerationBatch
{
    [JsonPropertyName("batch_id")]
    [JsonRequired]
    public string BatchId { get; init; } = string.Empty;

    /// <summary>
    /// The key must be present, but it can hold an empty array, which deserializes to an empty
    /// list.
    /// </summary>
    [JsonPropertyName("family_ids")]
    [JsonRequired]
    public IReadOnlyList<string> FamilyIds { get; init; } = Array.Empty<string>();

    [JsonPropertyName("recipe_ids")]
    [JsonRequired]
    public IReadOnlyList<string> RecipeIds { get; init; } = Array.Empty<string>();

    [JsonPropertyName("provider")]
    [JsonRequired]
    public string Provider { get; init; } = string.Empty;

    [JsonPropertyName("model")]
    [JsonRequired]
    public string Model { get; init; } = string.Empty;

    [JsonPropertyName("effort")]
    [JsonRequired]
    public string Effort { get; init; } = string.Empty;

    [JsonPropertyName("cli_version")]
    [JsonRequired]
    public string CliVersion { get; init; } = string.Empty;

    [JsonPropertyName("prompt_sha256")]
    [JsonRequired]
    public string PromptSha256 { get; init; } = string.Empty;

    [JsonPropertyName("proposal_sha256")]
    [JsonRequired]
    public string ProposalSha256 { get; init; } = string.Empty;

    [JsonPropertyName("input_fingerprint")]
    [JsonRequired]
    public string InputFingerprint { get; init; } = string.Empty;

    /// <summary>
    /// Read from an ISO 8601 string, keeping the offset exactly as written in the JSON; nothing in
    /// this record converts it to UTC.
    /// </summary>
    [JsonPropertyName("generated_at_utc")]
    [JsonRequired]
    public DateTimeOffset GeneratedAtUtc { get; init; }

    [JsonPropertyName("review_sha256")]
    [JsonRequired]
    public string ReviewSha256 { get; init; } = string.Empty;
}
