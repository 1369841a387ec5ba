namespace FCModHub.ViewModels;

/// <summary>
/// One selected profile as the settings dialog lists it.
/// </summary>
public class ProfileDisplayItem
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
}
