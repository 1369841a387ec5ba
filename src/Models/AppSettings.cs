namespace FCModHub.Models;

/// <summary>
/// The user's settings, saved as settings.json in the game's settings folder.
/// </summary>
public class AppSettings
{
    public string FifaModManagerExecutablePath { get; set; } = string.Empty;
    public string FcGameFolderPath { get; set; } = string.Empty;
    public string LiveEditorExecutablePath { get; set; } = string.Empty;
    public string FcTempFolderPath { get; set; } = string.Empty;
    public string SquadFileLocationPath { get; set; } = string.Empty;
    public List<string> SelectedProfileNames { get; set; } = new();
    public PresetExportFormat PresetExportFormat { get; set; } = PresetExportFormat.Json;
    public bool CloseAppAfterFmmApply { get; set; }
    public bool DeleteModsOnFmmClear { get; set; }
    public bool UseDefaultFmmProfile { get; set; }
    public bool ClearTargetFmmProfileBeforeApply { get; set; }
    public bool AutoClearTempFiles { get; set; }
    public bool DetectNewerSourceVersions { get; set; } = true;
    public bool AutoResolveRenamedSourceFolders { get; set; } = true;
    public bool LinkModsIntoFmm { get; set; } = true;
    public ExperimentalSettings Experimental { get; set; } = new();
}

/// <summary>
/// Switches and the service address of the experimental features; ReleasePolicy keeps them off.
/// </summary>
public class ExperimentalSettings
{
    public bool Enabled { get; set; }
    public bool GameplayBuilderEnabled { get; set; }
    public string ServiceBaseUrl { get; set; } = string.Empty;
}
