/*
 * One entry in a shared preset's option list; every field must appear in the JSON and in any
 * object initializer.
 */
using System.Text.Json.Serialization;

namespace FCModHub.Models.Online;

/// <summary>
/// A single mod option in a shared preset.
/// </summary>
public sealed record SharedModOptionV1
{
    [JsonPropertyName("name")]     [JsonRequired] public required string Name     { get; init; } = string.Empty;
    [JsonPropertyName("comment")]  [JsonRequired] public required string Comment  { get; init; } = string.Empty;
    [JsonPropertyName("separator")][JsonRequired] public required bool   Separator { get; init; }
    [JsonPropertyName("tag")]      [JsonRequired] public required string Tag      { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the other strings it has no initial value; required still forces each initializer to
    /// supply one.
    /// </summary>
    [JsonPropertyName("modder")]   [JsonRequired] public required string Modder   { get; init; }
}
