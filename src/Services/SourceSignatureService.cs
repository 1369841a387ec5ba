using System.Security.Cryptography;
using System.Text;
using FCModHub.Models;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services;

/// <summary>
/// The fingerprint is a lowercase hex SHA-256 over one "relative/path\tsize\n" line per .fifamod
/// file, in ordinal order of the '/'-separated relative paths. It does not depend on where the tree
/// lives, so a moved or renamed folder keeps its fingerprint, and other files never change it.
/// </summary>
public class SourceSignatureService : ISourceSignatureService
{
    private readonly ILogger<SourceSignatureService> _logger;
    private readonly IFileSystemService _fileSystemService;

    public SourceSignatureService(ILogger<SourceSignatureService> logger, IFileSystemService fileSystemService)
    {
        _logger = logger;
        _fileSystemService = fileSystemService;
    }

    public async Task<SourceSignature> ComputeAsync(string rootPath, CancellationToken cancellationToken = default)
    {
        var files = await _fileSystemService.GetFilesAsync(rootPath, "*.*", SearchOption.AllDirectories);

        return await Task.Run(() =>
        {
            var entries = files
                .Where(f => Path.GetExtension(f).ToLowerInvariant() == ".fifamod")
                .Select(f => (Path: Path.GetRelativePath(rootPath, f).Replace('\\', '/'), Size: new FileInfo(f).Length))
                .OrderBy(e => e.Path, StringComparer.Ordinal)
                .ToList();

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                hash.AppendData(Encoding.UTF8.GetBytes($"{entry.Path}\t{entry.Size}\n"));
            }

            return new SourceSignature
            {
                Fingerprint = Convert.ToHexStringLower(hash.GetHashAndReset()),
                FileCount = entries.Count,
                TotalBytes = entries.Sum(e => e.Size),
                ComputedAtUtc = DateTime.UtcNow,
            };
        }, cancellationToken);
    }

    /// <summary>
    /// A persisted signature without a fingerprint (metadata from before fingerprints were kept)
    /// is never fresh.
    /// </summary>
    public async Task<SourceFreshness> CheckFreshnessAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profile.SourcePath) || !Directory.Exists(profile.SourcePath))
        {
            return new SourceFreshness(false, "Source folder is missing.", null);
        }

        SourceSignature current = await ComputeAsync(profile.SourcePath, cancellationToken);

        if (string.IsNullOrWhiteSpace(profile.SourceSignature?.Fingerprint))
        {
            return new SourceFreshness(false, "No source signature has been recorded.", current);
        }

        return string.Equals(profile.SourceSignature.Fingerprint, current.Fingerprint, StringComparison.Ordinal)
            ? new SourceFreshness(true, string.Empty, current)
            : new SourceFreshness(false, "Source files changed since the last refresh.", current);
    }

    /// <summary>
    /// Sets profile.SourceSignature; the caller saves the profile.
    /// </summary>
    public async Task<SourceSignature> CaptureAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        SourceSignature signature = await ComputeAsync(profile.SourcePath, cancellationToken);
        profile.SourceSignature = signature;
        _logger.LogInformation(
            "Captured source signature for {ProfileName}: {FileCount} file(s), {Fingerprint}",
            profile.Name,
            signature.FileCount,
            signature.Fingerprint);
        return signature;
    }
}
