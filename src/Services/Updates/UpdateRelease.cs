/*
 * Parses an update manifest from JSON and rejects it unless its fields have the expected shape. It
 * then checks an ECDSA P1363 SHA-256 signature over a canonical newline-separated text built from
 * those fields. The manifest is returned only when every check passes, and failed checks throw
 * InvalidDataException.
 */
using System.Buffers;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace FCModHub.Services.Updates;

/// <summary>
/// Verifies the publisher's signed update manifest.
/// </summary>
internal sealed record UpdateRelease(string Version, string File, long Size, string Sha256, string Signature)
{
    /// <summary>
    /// 512 MiB; sizes above this, or zero and below, are rejected.
    /// </summary>
    internal const long MaxInstallerSize = 512L * 1024 * 1024;
    internal const string Prefix = "FCModHub-";
    internal const string Suffix = "-Setup.exe";

    internal static UpdateRelease ReadVerified(byte[] json, byte[] publisherKey)
    {
        var manifest = System.Text.Json.JsonSerializer.Deserialize<UpdateRelease>(json, System.Text.Json.JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("Missing update manifest.");
        // Example: Version 1.2.3 requires File FCModHub-1.2.3-Setup.exe and a 64-character
        // lowercase hex Sha256.
        var malformed = !TryParseVersion(manifest.Version, out _)
            || manifest.File != Prefix + manifest.Version + Suffix
            || manifest.Size is <= 0 or > MaxInstallerSize
            || manifest.Sha256?.Length != 64 || !manifest.Sha256.All(char.IsAsciiHexDigitLower)
            || string.IsNullOrEmpty(manifest.Signature);
        if (malformed) throw new InvalidDataException("Invalid update manifest.");
        // Invariant formatting keeps Size free of culture-specific digits, so the signed text is
        // reproducible.
        var canonical = FormattableString.Invariant(
            $"FC Mod Hub\n{manifest.Version}\n{manifest.File}\n{manifest.Size}\n{manifest.Sha256}\n");
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(publisherKey, out _);
        if (!key.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(manifest.Signature),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new InvalidDataException("Update publisher signature failed verification.");
        return manifest;
    }

    // Requires x.y.z and rejects leading zeros, metadata and prerelease tags.
    internal static bool TryParseVersion(string? text, out Version version)
    {
        // Build >= 0 and Revision < 0 mean exactly three parts; the round-trip comparison catches
        // text such as 1.02.3, which parses to 1.2.3.
        if (System.Version.TryParse(text, out var parsed) && parsed.Build >= 0 && parsed.Revision < 0
            && parsed.ToString() == text) { version = parsed; return true; }
        version = new(); return false;
    }
}
