namespace FCModHub.Models;

/// <summary>
/// Whether a profile can be refreshed, and why not.
/// </summary>
public class ValidationResult
{
    public bool CanRefresh { get; set; }
    public string Reason { get; set; } = string.Empty;
    public bool RequiresReconfiguration { get; set; }
}
