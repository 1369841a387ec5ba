/*
 * Scans a directory for files whose names begin with "Squads" and turns each match into a
 * SquadFile with its name, a '/'-separated relative path and a category taken from its folder.
 * IndexSquadFilesAsync drives the flow: it calls FindSquadFilesAsync, which lists files through
 * the injected file system service and filters them with IsSquadFile, then builds each category
 * with BuildCategory. Both async methods catch and log every exception and return the list built
 * so far, so callers get an empty or partial list rather than an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FCModHub.Models;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services;

/// <summary>
/// Service for managing Squad files and directory operations
/// </summary>
public class SquadFileService : ISquadFileService
{
    private readonly ILogger<SquadFileService> _logger;
    private readonly IFileSystemService _fileSystemService;

    /// <summary>
    /// Initializes a new instance of the SquadFileService class
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="fileSystemService">File system service</param>
    public SquadFileService(ILogger<SquadFileService> logger, IFileSystemService fileSystemService)
    {
        _logger = logger;
        _fileSystemService = fileSystemService;
    }

    /// <inheritdoc />
    public async Task<List<SquadFile>> IndexSquadFilesAsync(string sourceDir, System.IProgress<string>? progress = null)
    {
        var squadFiles = new List<SquadFile>();

        try
        {
            progress?.Report("Scanning for squad files...");

            // Recursive by default, so subfolders are included; a missing or unreadable directory
            // has already been logged inside and shows up here as an empty list.
            var squadFilePaths = await FindSquadFilesAsync(sourceDir);

            if (squadFilePaths.Count == 0)
            {
                _logger.LogInformation("No squad files found in directory: {SourceDir}", sourceDir);
                progress?.Report("No squad files found.");
                return squadFiles;
            }

            // Convert file paths to SquadFile objects
            foreach (var filePath in squadFilePaths)
            {
                var fileName = Path.GetFileName(filePath);
                // Can be null only for a root path; BuildCategory turns that case into an empty
                // category.
                var directory = Path.GetDirectoryName(filePath);

                // Relative paths are always stored and displayed with '/' separators.
                var relativePath = Path.GetRelativePath(sourceDir, filePath).Replace('\\', '/');
                // Example: with sourceDir "C:\mods" and a file in "C:\mods\a\b", the category is
                // "a/b".
                var category = BuildCategory(sourceDir, directory);

                var squadFile = new SquadFile
                {
                    Name = fileName,
                    Path = relativePath,
                    Category = category
                };

                squadFiles.Add(squadFile);
                _logger.LogInformation("Indexed squad file: {FileName} at {RelativePath}", fileName, relativePath);
            }
            
            progress?.Report($"Squad files indexed. Found {squadFiles.Count} file(s).");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error indexing squad files from {SourceDir}", sourceDir);
            // Any exception ends the loop, so the list returned below may hold only the files
            // indexed before the failure.
            progress?.Report($"Error indexing squad files: {ex.Message}");
        }

        return squadFiles;
    }

    /// <summary>
    /// Returns the file's folder relative to sourceDir with '/' separators. GetRelativePath yields
    /// "." for files directly in sourceDir, and that is replaced by the last segment of sourceDir
    /// itself, so "C:\mods" gives "mods".
    /// </summary>
    private static string BuildCategory(string sourceDir, string? squadFileDirectory)
    {
        if (squadFileDirectory == null)
        {
            return string.Empty;
        }

        var category = Path.GetRelativePath(
            sourceDir,
            squadFileDirectory).Replace(Path.DirectorySeparatorChar, '/');

        if (category == ".")
        {
            // Trailing separators are trimmed first because GetFileName of a path ending in a
            // separator returns an empty string.
            return Path.GetFileName(sourceDir.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        return category;
    }

    /// <inheritdoc />
    public async Task<List<string>> FindSquadFilesAsync(string directory, bool recursive = true)
    {
        var squadFiles = new List<string>();

        try
        {
            // A missing directory is logged as a warning and gives an empty list, not an
            // exception.
            if (!Directory.Exists(directory))
            {
                _logger.LogWarning("Directory does not exist: {Directory}", directory);
                return squadFiles;
            }

            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // The "*" pattern returns every file; the name filtering happens in IsSquadFile.
            var files = await _fileSystemService.GetFilesAsync(directory, "*", searchOption);

            foreach (var file in files)
            {
                if (IsSquadFile(file))
                {
                    squadFiles.Add(file);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding squad files in directory: {Directory}", directory);
        }

        return squadFiles;
    }

    /// <inheritdoc />
    public bool IsSquadFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        // Only the file name is tested, so files inside a folder named "Squads" do not match
        // unless their own names also start with it.
        var fileName = Path.GetFileName(filePath);

        // Check if filename starts with "Squads" (case-insensitive)
        return fileName.StartsWith("Squads", StringComparison.OrdinalIgnoreCase);
    }
}
