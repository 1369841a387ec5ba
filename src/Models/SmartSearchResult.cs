namespace FCModHub.Models;

/// <summary>
/// The search term chosen for a mod name, and how many options each candidate term matched.
/// </summary>
public class SmartSearchResult
{
    public string? BestTerm { get; set; }
    public Dictionary<string, int> TermResultCounts { get; } = new(StringComparer.OrdinalIgnoreCase);
}
