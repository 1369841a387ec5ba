using System.Text.Json.Serialization;

namespace FCModHub.Models.Gameplay;

/// <summary>
/// Current released gameplay database advertised by the release service.
/// </summary>
public sealed record GameplayCurrentRelease
{
    /// <summary>
    /// Gets the immutable release identifier.
    /// </summary>
    [JsonPropertyName("release_id")]
    [JsonRequired]
    public string ReleaseId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the document schema version.
    /// </summary>
    [JsonPropertyName("schema_version")]
    [JsonRequired]
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Gets the target game identifier.
    /// </summary>
    [JsonPropertyName("game")]
    [JsonRequired]
    public string Game { get; init; } = string.Empty;

    /// <summary>
    /// Gets the target game build.
    /// </summary>
    [JsonPropertyName("game_build")]
    [JsonRequired]
    public string GameBuild { get; init; } = string.Empty;

    /// <summary>
    /// Gets the released mod version.
    /// </summary>
    [JsonPropertyName("mod_version")]
    [JsonRequired]
    public string ModVersion { get; init; } = string.Empty;

    /// <summary>
    /// Gets the content checksum.
    /// </summary>
    [JsonPropertyName("content_sha256")]
    [JsonRequired]
    public string ContentSha256 { get; init; } = string.Empty;

    /// <summary>
    /// Gets the schema checksum.
    /// </summary>
    [JsonPropertyName("schema_sha256")]
    [JsonRequired]
    public string SchemaSha256 { get; init; } = string.Empty;

    /// <summary>
    /// Gets the package size.
    /// </summary>
    [JsonPropertyName("size_bytes")]
    [JsonRequired]
    public long SizeBytes { get; init; }

    /// <summary>
    /// Gets the publication timestamp in UTC.
    /// </summary>
    [JsonPropertyName("published_at_utc")]
    [JsonRequired]
    public DateTimeOffset PublishedAtUtc { get; init; }

    /// <summary>
    /// Gets the metadata URL.
    /// </summary>
    [JsonPropertyName("url")]
    [JsonRequired]
    public string Url { get; init; } = string.Empty;
}
