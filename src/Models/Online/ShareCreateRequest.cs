/*
 * JSON body for creating a share; its preset uses the same SharedPresetV1 shape a resolved share
 * returns.
 */
using System.Text.Json.Serialization;

namespace FCModHub.Models.Online;

/// <summary>
/// Body of a share creation request.
/// </summary>
public sealed record ShareCreateRequest
{
    /// <summary>
    /// JsonRequired makes deserialization throw when a listed property is absent; required makes
    /// object initializers set each one.
    /// </summary>
    [JsonPropertyName("schema_version")]   [JsonRequired] public required int SchemaVersion { get; init; } = SharingContract.SchemaVersion;
    [JsonPropertyName("operation_id")]     [JsonRequired] public required Guid OperationId { get; init; }
    [JsonPropertyName("revocation_hash")]  [JsonRequired] public required string RevocationHash { get; init; } = string.Empty;
    [JsonPropertyName("preset")]           [JsonRequired] public required SharedPresetV1 Preset { get; init; } = new();
}
