/*
 * JSON reply when a share code is resolved: the code, its creation and expiry times and the stored
 * preset, with no replayed flag unlike the creation receipt.
 */
using System.Text.Json.Serialization;

namespace FCModHub.Models.Online;

/// <summary>Response when resolving a share code.</summary>
public sealed record SharedPresetResponse
{
    [JsonPropertyName("schema_version")] [JsonRequired] public required int SchemaVersion { get; init; } = SharingContract.SchemaVersion;
    [JsonPropertyName("code")]           [JsonRequired] public required string Code { get; init; } = string.Empty;
    [JsonPropertyName("created_at")]     [JsonRequired] public required DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("expires_at")]     [JsonRequired] public required DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// Same SharedPresetV1 type the creation request carries.
    /// </summary>
    [JsonPropertyName("preset")]         [JsonRequired] public required SharedPresetV1 Preset { get; init; } = new();
}
