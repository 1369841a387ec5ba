/*
 * Defines the per-mod input for applying mods, a per-file materialization outcome and a summary
 * over many outcomes. The summary counts and sizes successful results by strategy and renders one
 * user-facing message. Results are added one at a time, and every count, size and reason property
 * rescans the whole list on each read.
 */
using FCModHub.Models;
using Serilog;

namespace FCModHub.Services;

public class ModToApplyInfo
{
    public string SourcePath { get; set; } = string.Empty;

    public string FileNameInFmm { get; set; } = string.Empty;

    public bool IsSeparator { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string SeparatorLabel { get; set; } = string.Empty;
}
/// <summary>
/// Outcome of materializing one mod file.
/// </summary>
public sealed record MaterializationResult(
    bool Succeeded,
    MaterializationStrategy Strategy,
    string SourcePath,
    string DestinationPath,
    long Bytes,
    string Reason,
    Exception? Error = null);

/// <summary>
/// Aggregates materialize results into one summary message.
/// </summary>
public sealed class MaterializationSummary
{
    /// <summary>
    /// Results are kept in insertion order, and nothing is removed once added.
    /// </summary>
    private readonly List<MaterializationResult> _results = new();

    public void Add(MaterializationResult result) => _results.Add(result);

    /// <summary>
    /// Failed results are ignored. AlreadyLinked results are counted separately in ReusedCount
    /// rather than here.
    /// </summary>
    public int LinkedCount => _results.Count(r => r.Succeeded
        && r.Strategy is MaterializationStrategy.HardLink or MaterializationStrategy.SymbolicLink);

    public int ReusedCount => _results.Count(r => r.Succeeded
        && r.Strategy is MaterializationStrategy.AlreadyLinked);

    public int CopiedCount => _results.Count(r => r.Succeeded
        && r.Strategy is MaterializationStrategy.Copy);

    /// <summary>
    /// Unlike LinkedCount, these bytes include AlreadyLinked results, matching the combined "saved"
    /// figure in BuildMessage.
    /// </summary>
    public long LinkedBytes => _results
        .Where(r => r.Succeeded && r.Strategy is MaterializationStrategy.HardLink
            or MaterializationStrategy.SymbolicLink or MaterializationStrategy.AlreadyLinked)
        .Sum(r => r.Bytes);

    public long CopiedBytes => _results
        .Where(r => r.Succeeded && r.Strategy is MaterializationStrategy.Copy)
        .Sum(r => r.Bytes);

    // Reasons recorded for copied mods, de-duplicated.
    public IReadOnlyList<string> CopyReasons => _results
        .Where(r => r.Succeeded && r.Strategy is MaterializationStrategy.Copy
            && !string.IsNullOrWhiteSpace(r.Reason))
        .Select(r => r.Reason)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>User-facing summary, empty when there was nothing to do.</summary>
    public string BuildMessage()
    {
        var parts = new List<string>();

        // For example, two hard links plus one reused link report "3 mod(s) linked".
        var saved = LinkedCount + ReusedCount;
        if (saved > 0)
            parts.Add($"{saved} mod(s) linked (saved {FormatBytes(LinkedBytes)})");

        if (CopiedCount > 0)
            parts.Add($"{CopiedCount} copied ({FormatBytes(CopiedBytes)})");

        // A list holding only failed results also yields an empty message.
        if (parts.Count == 0)
            return string.Empty;

        var message = string.Join(", ", parts);
        var reasons = CopyReasons;
        // Copy reasons are appended after a dash and separated by semicolons, only when at least
        // one copy succeeded with a non-blank reason.
        if (CopiedCount > 0 && reasons.Count > 0)
            message += " — " + string.Join("; ", reasons);

        return message;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB. For example, 1536 becomes
    /// "1.5 KB", 1023 stays "1023 bytes", and 2048 TB stays in TB.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] sizes = { "bytes", "KB", "MB", "GB", "TB" };
        var size = (double)bytes;
        var order = 0;
        while (size >= 1024 && order < sizes.Length - 1)
        {
            size /= 1024;
            order++;
        }

        // At order 0 the raw integer is printed. Negative inputs never enter the loop, so they
        // always land here.
        return order == 0
            ? $"{bytes} {sizes[0]}"
            : $"{size:0.#} {sizes[order]}";
    }
}
