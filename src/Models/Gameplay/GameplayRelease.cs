/*
 * Models one gameplay release as System.Text.Json records, mapping snake_case JSON keys onto
 * init-only properties. Most members are marked required, so deserializing JSON that lacks one of
 * those keys throws; the defaults only matter for instances built in code.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FCModHub.Models.Gameplay;

public sealed record GameplayRelease
{
    [JsonPropertyName("schema_version")]
    [JsonRequired]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("release_id")]
    [JsonRequired]
    public string ReleaseId { get; init; } = string.Empty;

    [JsonPropertyName("source")]
    [JsonRequired]
    public GameplaySource Source { get; init; } = new();

    [JsonPropertyName("curation")]
    [JsonRequired]
    public GameplayCuration Curation { get; init; } = new();

    /// <summary>
    /// The only optional top-level member: a missing key leaves it null, and a null value is left
    /// out of serialized output rather than written as null.
    /// </summary>
    [JsonPropertyName("generation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameplayGeneration? Generation { get; init; }

    /// <summary>
    /// The empty-array default keeps code-built instances from holding a null list.
    /// </summary>
    [JsonPropertyName("evidence")]
    [JsonRequired]
    public IReadOnlyList<GameplayEvidence> Evidence { get; init; } = System.Array.Empty<GameplayEvidence>();

    [JsonPropertyName("options")]
    [JsonRequired]
    public IReadOnlyList<GameplayOption> Options { get; init; } = System.Array.Empty<GameplayOption>();

    [JsonPropertyName("rules")]
    [JsonRequired]
    public IReadOnlyList<GameplayRule> Rules { get; init; } = System.Array.Empty<GameplayRule>();

    [JsonPropertyName("families")]
    [JsonRequired]
    public IReadOnlyList<GameplayFamily> Families { get; init; } = System.Array.Empty<GameplayFamily>();

    [JsonPropertyName("recipes")]
    [JsonRequired]
    public IReadOnlyList<GameplayRecipe> Recipes { get; init; } = System.Array.Empty<GameplayRecipe>();
}

/// <summary>
/// All six members are required strings; version and build stay as text and are not parsed into
/// numbers.
/// </summary>
public sealed record GameplaySource
{
    [JsonPropertyName("modder_id")]
    [JsonRequired]
    public string ModderId { get; init; } = string.Empty;

    [JsonPropertyName("modder_name")]
    [JsonRequired]
    public string ModderName { get; init; } = string.Empty;

    [JsonPropertyName("package_title")]
    [JsonRequired]
    public string PackageTitle { get; init; } = string.Empty;

    [JsonPropertyName("game")]
    [JsonRequired]
    public string Game { get; init; } = string.Empty;

    [JsonPropertyName("mod_version")]
    [JsonRequired]
    public string ModVersion { get; init; } = string.Empty;

    [JsonPropertyName("game_build")]
    [JsonRequired]
    public string GameBuild { get; init; } = string.Empty;
}
