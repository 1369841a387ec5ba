/*
 * Immutable records that System.Text.Json maps to and from snake_case JSON objects for gameplay
 * curation, generation metadata, families, variants and tuning advice. Every property carries
 * JsonRequired, so deserializing an object that lacks any listed key throws a JsonException rather
 * than falling back to the empty-string or zero default. Those defaults only take effect when
 * instances are built in code. Among these records, only GameplayGeneration refers to another
 * type, holding its list of GameplayGenerationBatch entries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FCModHub.Models.Gameplay;

public sealed record GameplayCuration
{
    [JsonPropertyName("kind")]
    [JsonRequired]
    public string Kind { get; init; } = string.Empty;
    [JsonPropertyName("status")]
    [JsonRequired]
    public string Status { get; init; } = string.Empty;
    [JsonPropertyName("review_status")]
    [JsonRequired]
    public string ReviewStatus { get; init; } = string.Empty;
    /// <summary>
    /// Booleans are required too, so a JSON object that leaves out a flag fails to deserialize
    /// instead of silently reading it as false.
    /// </summary>
    [JsonPropertyName("playtested")]
    [JsonRequired]
    public bool Playtested { get; init; }
    [JsonPropertyName("creator_endorsed")]
    [JsonRequired]
    public bool CreatorEndorsed { get; init; }
    [JsonPropertyName("distribution_approved")]
    [JsonRequired]
    public bool DistributionApproved { get; init; }
    [JsonPropertyName("note")]
    [JsonRequired]
    public string Note { get; init; } = string.Empty;
}

public sealed record GameplayGeneration
{
    [JsonPropertyName("method")]
    [JsonRequired]
    public string Method { get; init; } = string.Empty;
    [JsonPropertyName("tool_version")]
    [JsonRequired]
    public string ToolVersion { get; init; } = string.Empty;
    [JsonPropertyName("input_fingerprint")]
    [JsonRequired]
    public string InputFingerprint { get; init; } = string.Empty;
    /// <summary>
    /// The offset written in the JSON text is kept as parsed, and nothing here converts it to UTC.
    /// </summary>
    [JsonPropertyName("generated_at_utc")]
    [JsonRequired]
    public DateTimeOffset GeneratedAtUtc { get; init; }
    [JsonPropertyName("resource_parser_version")]
    [JsonRequired]
    public string ResourceParserVersion { get; init; } = string.Empty;
    [JsonPropertyName("resource_graph_sha256")]
    [JsonRequired]
    public string ResourceGraphSha256 { get; init; } = string.Empty;
    [JsonPropertyName("policy_sha256")]
    [JsonRequired]
    public string PolicySha256 { get; init; } = string.Empty;
    /// <summary>
    /// Record equality compares this list through its default Equals, so for arrays or List
    /// instances two generations with equal batch contents in separate lists are not equal.
    /// </summary>
    [JsonPropertyName("batches")]
    [JsonRequired]
    public IReadOnlyList<GameplayGenerationBatch> Batches { get; init; } = Array.Empty<GameplayGenerationBatch>();
    [JsonPropertyName("resource_files_analyzed")]
    [JsonRequired]
    public int ResourceFilesAnalyzed { get; init; }
}

public sealed record GameplayFamily
{
    [JsonPropertyName("family_id")]
    [JsonRequired]
    public string FamilyId { get; init; } = string.Empty;
    [JsonPropertyName("title")]
    [JsonRequired]
    public string Title { get; init; } = string.Empty;
    [JsonPropertyName("summary")]
    [JsonRequired]
    public string Summary { get; init; } = string.Empty;
    [JsonPropertyName("variant_axis")]
    [JsonRequired]
    public string VariantAxis { get; init; } = string.Empty;
}

public sealed record GameplayVariant
{
    [JsonPropertyName("variant_id")]
    [JsonRequired]
    public string VariantId { get; init; } = string.Empty;
    [JsonPropertyName("title")]
    [JsonRequired]
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Nothing here range-checks the value, so negatives and duplicates across variants deserialize
    /// without error.
    /// </summary>
    [JsonPropertyName("position")]
    [JsonRequired]
    public int Position { get; init; }
    [JsonPropertyName("difference")]
    [JsonRequired]
    public string Difference { get; init; } = string.Empty;
}

public sealed record GameplayTuning
{
    [JsonPropertyName("when")]
    [JsonRequired]
    public string When { get; init; } = string.Empty;
    [JsonPropertyName("advice")]
    [JsonRequired]
    public string Advice { get; init; } = string.Empty;
    /// <summary>
    /// Required like the other keys, but an empty string in the JSON still satisfies it.
    /// </summary>
    [JsonPropertyName("target_recipe_id")]
    [JsonRequired]
    public string TargetRecipeId { get; init; } = string.Empty;
}
