namespace FCModHub.Models;

/// <summary>
/// A deterministic fingerprint of a source tree's mod files, persisted in profile.json.
/// </summary>
public class SourceSignature
{
    public string Fingerprint { get; set; } = string.Empty;
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public DateTime ComputedAtUtc { get; set; }
}

/// <summary>
/// The persisted identity that lets a moved or renamed source folder be recognised as the same
/// source.
/// </summary>
public class SourceIdentity
{
    public string SourceId { get; set; } = string.Empty;
}

/// <summary>
/// Whether a profile's source still matches its persisted signature, and why not when it does not.
/// </summary>
public sealed record SourceFreshness(bool IsFresh, string Reason, SourceSignature? Current);
