/*
 * Record types that System.Text.Json binds from the gameplay index and collection JSON, using
 * snake_case member names; GameplayCatalogContract then validates them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FCModHub.Models.Gameplay;

/// <summary>
/// Shared immutable gameplay catalog DTOs. They intentionally expose no
/// platform, asset, or UI-framework types.
/// </summary>
public sealed record GameplayCatalogIndex
{
    [JsonPropertyName("schema_version")]
    [JsonRequired]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("generated_at_utc")]
    [JsonRequired]
    public DateTimeOffset GeneratedAtUtc { get; init; }

    /// <summary>
    /// JsonRequired makes binding fail when collections is absent, so this empty default applies
    /// only to values built in code, and Validate rejects it for having fewer than one collection.
    /// </summary>
    [JsonPropertyName("collections")]
    [JsonRequired]
    public IReadOnlyList<GameplayCollection> Collections { get; init; } = Array.Empty<GameplayCollection>();
}

public sealed record GameplayCollection
{
    [JsonPropertyName("collection_id")]
    [JsonRequired]
    public string CollectionId { get; init; } = string.Empty;

    [JsonPropertyName("display_name")]
    [JsonRequired]
    public string DisplayName { get; init; } = string.Empty;

    [JsonPropertyName("modder_id")]
    [JsonRequired]
    public string ModderId { get; init; } = string.Empty;

    [JsonPropertyName("modder_name")]
    [JsonRequired]
    public string ModderName { get; init; } = string.Empty;

    /// <summary>
    /// A JSON null here binds as null despite this default; ValidateCollection reports it.
    /// </summary>
    [JsonPropertyName("current")]
    [JsonRequired]
    public GameplayCurrentRelease Current { get; init; } = new();
}
