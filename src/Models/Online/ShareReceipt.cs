/*
 * Receipt for a created share: its code, creation and expiry times and a replayed flag.
 */
using System.Text.Json.Serialization;

namespace FCModHub.Models.Online;

/// <summary>
/// Response to a share creation request.
/// </summary>
public sealed record ShareReceipt
{
    [JsonPropertyName("schema_version")] [JsonRequired] public required int SchemaVersion { get; init; } = SharingContract.SchemaVersion;
    [JsonPropertyName("code")]           [JsonRequired] public required string Code { get; init; } = string.Empty;
    [JsonPropertyName("created_at")]     [JsonRequired] public required DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("expires_at")]     [JsonRequired] public required DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// A reply lacking this flag fails to deserialize instead of silently reading as false.
    /// </summary>
    [JsonPropertyName("replayed")]       [JsonRequired] public required bool Replayed { get; init; }
}
