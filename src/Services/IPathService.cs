namespace FCModHub.Services
{
    /// <summary>
    /// The folders and files of one game's workspace.
    /// </summary>
    public interface IPathService
    {
        GameDefinition Game { get; }
        string AppDataDir { get; }
        string CataloguesDir { get; }
        string PresetsDir { get; }
        string OptionsDir { get; }
        string SelectedModsDir { get; }
        string SettingsDir { get; }
        string ProfilesDir { get; }
        string LogsDir { get; }
        string SettingsFile { get; }
        string GameplayCacheDir { get; }
        string GetRelativePathForLogging(string fullPath);
    }
}
