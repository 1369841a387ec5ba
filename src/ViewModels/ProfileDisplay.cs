/*
 * Holds a profile's id, display name and logo path, each defaulting to empty.
 */
namespace FCModHub.ViewModels;

public class ProfileDisplay
{
    public string Id { get; set; } = string.Empty;
    public string ProfileDisplayName { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
}
