using System.Text.Json.Serialization;

namespace FCModHub.Models.Gameplay;

/// <summary>
/// Every member is [JsonRequired], so a missing key fails deserialization; the string.Empty, new()
/// and Array.Empty initializers only apply to recipes built in code.
/// </summary>
public sealed record GameplayRecipe
{
    [JsonPropertyName("recipe_id")]
    [JsonRequired]
    public string RecipeId { get; init; } = string.Empty;

    [JsonPropertyName("family_id")]
    [JsonRequired]
    public string FamilyId { get; init; } = string.Empty;

    [JsonPropertyName("title")]
    [JsonRequired]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("summary")]
    [JsonRequired]
    public string Summary { get; init; } = string.Empty;

    [JsonPropertyName("tags")]
    [JsonRequired]
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    [JsonPropertyName("variant")]
    [JsonRequired]
    public GameplayVariant Variant { get; init; } = new();

    /// <summary>
    /// Order is kept as read, because ordering rules and tuning comparisons use the entry positions.
    /// </summary>
    [JsonPropertyName("entries")]
    [JsonRequired]
    public IReadOnlyList<GameplayRecipeEntry> Entries { get; init; } = Array.Empty<GameplayRecipeEntry>();

    [JsonPropertyName("settings")]
    [JsonRequired]
    public IReadOnlyList<GameplayRecipeSetting> Settings { get; init; } = Array.Empty<GameplayRecipeSetting>();

    [JsonPropertyName("strengths")]
    [JsonRequired]
    public IReadOnlyList<string> Strengths { get; init; } = Array.Empty<string>();

    [JsonPropertyName("tradeoffs")]
    [JsonRequired]
    public IReadOnlyList<string> Tradeoffs { get; init; } = Array.Empty<string>();

    [JsonPropertyName("tuning")]
    [JsonRequired]
    public IReadOnlyList<GameplayTuning> Tuning { get; init; } = Array.Empty<GameplayTuning>();

    [JsonPropertyName("evidence_refs")]
    [JsonRequired]
    public IReadOnlyList<string> EvidenceRefs { get; init; } = Array.Empty<string>();
}
