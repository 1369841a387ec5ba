namespace FCModHub.Services
{
    public interface IFileSystemService
    {
        Task<bool> FileExistsAsync(string path);
        Task<string> ReadTextAsync(string path);
        Task<IEnumerable<string>> GetFilesAsync(string directory, string searchPattern, SearchOption searchOption);
        Task DeleteFileAsync(string path);
        Task DeleteDirectoryRecursiveAsync(string path);
        /// <summary>
        /// Replaces the characters that a folder name may not hold.
        /// </summary>
        string SanitizeFolderName(string name);
    }
}
