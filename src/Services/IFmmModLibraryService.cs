namespace FCModHub.Services
{
    /// <summary>
    /// Finds the host mod manager's mod library folder from its executable path.
    /// </summary>
    public interface IFmmModLibraryService
    {
        Task<string> ResolveAsync(string fmmExecutablePath, CancellationToken cancellationToken = default);
    }
}
