namespace FCModHub.Models;

/// <summary>
/// The outcome of refreshing one profile's catalogue from its source folder.
/// </summary>
public class RefreshResult
{
    public Profile Profile { get; set; } = new();
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public Exception? Error { get; set; }
    public IReadOnlyList<SourcePathCandidate> SourcePathCandidates { get; set; } = [];
}
