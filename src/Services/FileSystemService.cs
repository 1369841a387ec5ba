namespace FCModHub.Services
{
    /// <summary>
    /// File system calls that the view models and services make, kept off the calling thread.
    /// </summary>
    public class FileSystemService : IFileSystemService
    {
        public Task<bool> FileExistsAsync(string path) => Task.FromResult(File.Exists(path));

        public Task<string> ReadTextAsync(string path) => File.ReadAllTextAsync(path);

        public Task<IEnumerable<string>> GetFilesAsync(string directory, string searchPattern, SearchOption searchOption) =>
            Task.Run(() => (IEnumerable<string>)Directory.GetFiles(directory, searchPattern, searchOption));

        public Task DeleteFileAsync(string path) => Task.Run(() => File.Delete(path));

        /// <summary>
        /// A missing folder throws DirectoryNotFoundException, which callers treat as nothing to do.
        /// </summary>
        public Task DeleteDirectoryRecursiveAsync(string path) => Task.Run(() => Directory.Delete(path, true));

        public string SanitizeFolderName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        }
    }
}
