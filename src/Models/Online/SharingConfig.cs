/*
 * Maps the sharing service's configuration JSON onto an immutable record with snake_case names;
 * System.Text.Json deserialization fails when any [JsonRequired] property is absent, so the
 * SharingContract defaults matter only for instances built in code.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FCModHub.Models.Online;

/// <summary>
/// Community-sharing configuration.
/// </summary>
public sealed record SharingConfig
{
    [JsonPropertyName("schema_version")]
    [JsonRequired]
    public int SchemaVersion { get; init; } = SharingContract.SchemaVersion;

    [JsonPropertyName("environment")]
    [JsonRequired]
    public string Environment { get; init; } = "staging";

    [JsonPropertyName("sharing_enabled")]
    [JsonRequired]
    public bool SharingEnabled { get; init; }

    /// <summary>
    /// Not required: when this field is missing from the JSON, the value stays false.
    /// </summary>
    [JsonPropertyName("gameplay_enabled")]
    public bool GameplayEnabled { get; init; }

    [JsonPropertyName("ttl_seconds")]
    [JsonRequired]
    public int TtlSeconds { get; init; } = SharingContract.TtlSeconds;

    [JsonPropertyName("max_upload_bytes")]
    [JsonRequired]
    public int MaxUploadBytes { get; init; } = SharingContract.MaxUploadBytes;

    [JsonPropertyName("max_options")]
    [JsonRequired]
    public int MaxOptions { get; init; } = SharingContract.MaxOptions;
}
