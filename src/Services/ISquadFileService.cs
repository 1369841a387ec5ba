using System.Collections.Generic;
using System.Threading.Tasks;
using FCModHub.Models;

namespace FCModHub.Services
{
    /// <summary>
    /// Service responsible for indexing and cataloging Squad files (.squad, .squadmember, .squadjoinrequest)
    /// </summary>
    public interface ISquadFileService
    {
        /// <summary>
        /// Indexes Squad files in a directory and returns metadata for each file
        /// </summary>
        /// <param name="sourceDir">The source directory to scan for Squad files</param>
        /// <param name="progress">Optional progress reporter</param>
        /// <returns>List of Squad file metadata</returns>
        Task<List<SquadFile>> IndexSquadFilesAsync(string sourceDir, IProgress<string>? progress = null);

        /// <summary>
        /// Finds all Squad files in a specific directory
        /// </summary>
        /// <param name="directory">The directory to search in</param>
        /// <param name="recursive">Whether to search recursively</param>
        /// <returns>List of file paths for Squad files</returns>
        Task<List<string>> FindSquadFilesAsync(string directory, bool recursive = true);

        /// <summary>
        /// Validates if a file is a valid Squad file
        /// </summary>
        /// <param name="filePath">Path to the file to validate</param>
        /// <returns>True if it's a valid Squad file</returns>
        bool IsSquadFile(string filePath);
    }
}
