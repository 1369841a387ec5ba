/*
 * Mirrors the service's error body, shaped as {"error": {"code", "message", "request_id"}}, with
 * every field required on deserialization; SharingContractException pairs a code string with its
 * message.
 */
using System;
using System.Text.Json.Serialization;

namespace FCModHub.Models.Online;

/// <summary>
/// Sharing-service error envelope body.
/// </summary>
public sealed record SharingError
{
    [JsonPropertyName("code")]
    [JsonRequired]
    public string Code { get; init; } = string.Empty;

    [JsonPropertyName("message")]
    [JsonRequired]
    public string Message { get; init; } = string.Empty;

    [JsonPropertyName("request_id")]
    [JsonRequired]
    public string RequestId { get; init; } = string.Empty;
}

/// <summary>Top-level envelope for sharing-service error responses.</summary>
public sealed record SharingErrorResponse
{
    [JsonPropertyName("error")]
    [JsonRequired]
    public SharingError Error { get; init; } = new();
}

/// <summary>
/// Derives from FormatException, so handlers that catch FormatException also receive these contract
/// failures along with their Code.
/// </summary>
public sealed class SharingContractException : FormatException
{
    public string Code { get; }

    public SharingContractException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }
}
