namespace FCModHub.Models;

/// <summary>
/// Progress of a multi-profile refresh: the profile in progress and its latest message.
/// </summary>
public class RefreshProgress
{
    public Profile? CurrentProfile { get; set; }
    public int CompletedCount { get; set; }
    public int TotalCount { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}
