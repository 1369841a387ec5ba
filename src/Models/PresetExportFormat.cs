namespace FCModHub.Models;

public enum PresetExportFormat
{
    Yaml,
    Json
}
