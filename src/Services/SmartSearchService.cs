using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FCModHub.Models;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services
{
    /// <summary>
    /// Service for performing smart search operations on mod databases.
    /// Provides intelligent search term analysis and result optimization.
    /// </summary>
    public class SmartSearchService : ISmartSearchService
    {
        private readonly ILogger<SmartSearchService> _logger;
        /// <summary>
        /// Any term matching more than this many options cannot be chosen as a prioritized term.
        /// </summary>
        private const int MaxFocusedResults = 50; // Maximum results for focused search

        /// <summary>
        /// These terms are flagged as common, not removed. They can still win as the fallback when
        /// nothing better matches.
        /// </summary>
        private readonly HashSet<string> _commonTerms = new(StringComparer.OrdinalIgnoreCase)
        {
            "FIFA", "Mod", "Pack", "Beta", "Alpha", "TU", "#TU", "TV", "Logo", "Addon", "Addons",
            "Update", "Final", "New", "Old", "Ultimate", "Pro", "Plus", "Edition", "Collection", "Set"
        };

        public SmartSearchService(ILogger<SmartSearchService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Analyzes a mod name and finds the best search term to yield focused results.
        /// </summary>
        /// <param name="modName">The mod name to analyze.</param>
        /// <param name="availableOptions">All available options to search against.</param>
        /// <returns>The best search term, or the full mod name if no suitable term is found.</returns>
        public async Task<string> FindBestSearchTermAsync(string modName, IEnumerable<ModOption> availableOptions)
        {
            // For an empty mod name, no options or an error, the result is returned untouched, so
            // this is whatever SmartSearchResult holds by default rather than the mod name.
            var result = await AnalyzeSearchTermsAsync(modName, availableOptions);
            return result.BestTerm;
        }

        /// <summary>
        /// Analyzes search terms and returns detailed analysis including best term and match counts.
        /// </summary>
        /// <param name="modName">The mod name to analyze.</param>
        /// <param name="availableOptions">All available options to search against.</param>
        /// <returns>Detailed analysis result with best term and term analysis.</returns>
        public async Task<SmartSearchResult> AnalyzeSearchTermsAsync(string modName, IEnumerable<ModOption> availableOptions)
        {
            var result = new SmartSearchResult();

            if (string.IsNullOrWhiteSpace(modName))
            {
                _logger.LogWarning("AnalyzeSearchTermsAsync called with empty mod name");
                return result;
            }

            // The options are materialized once because they are scanned once per term. A null
            // sequence counts as empty.
            var availableOptionsList = availableOptions?.ToList() ?? new List<ModOption>();
            if (!availableOptionsList.Any())
            {
                _logger.LogWarning("AnalyzeSearchTermsAsync called with no available options");
                return result;
            }

            try
            {
                var searchTerms = ExtractSearchTerms(modName);
                
                _logger.LogDebug("Analyzing mod '{ModName}' - extracted terms: [{Terms}]", 
                    modName, string.Join(", ", searchTerms));

                var termAnalysis = new Dictionary<string, TermAnalysisResult>();
                
                // The terms × options substring scan runs off the calling thread.
                await Task.Run(() =>
                {
                    foreach (var term in searchTerms)
                    {
                        var matchingOptions = FindMatchingOptions(term, availableOptionsList);
                        
                        var analysis = new TermAnalysisResult
                        {
                            Term = term,
                            MatchCount = matchingOptions.Count,
                            MatchingOptions = matchingOptions,
                            IsCommonTerm = _commonTerms.Contains(term) || Regex.IsMatch(term, @"^fc\d{2}$", RegexOptions.IgnoreCase)
                        };
                        
                        // Terms are already distinct ignoring case, so each one gets its own
                        // entry.
                        termAnalysis[term] = analysis;
                        result.TermResultCounts[term] = matchingOptions.Count;
                    }
                });

                result.BestTerm = SelectBestTerm(termAnalysis, searchTerms, modName);
                
                _logger.LogInformation("Smart search analysis for '{ModName}': Best term = '{BestTerm}', Term counts: {TermCounts}", 
                    modName, result.BestTerm, 
                    string.Join(", ", result.TermResultCounts.Select(kvp => $"{kvp.Key}:{kvp.Value}")));

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during smart search analysis for mod '{ModName}'", modName);
                return result;
            }
        }

        /// <summary>
        /// Extracts meaningful search terms from a mod name.
        /// </summary>
        /// <param name="modName">The mod name to extract terms from.</param>
        /// <returns>List of extracted search terms.</returns>
        private List<string> ExtractSearchTerms(string modName)
        {
            // Split on various delimiters
            var terms = modName.Split(new[] { ' ', '-', '_', '.', '(', ')', '[', ']', ',', ':', ';' }, 
                StringSplitOptions.RemoveEmptyEntries)
                .Select(term => term.Trim())
                .Where(term => term.Length >= 2) // Minimum 2 characters
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Filter out version numbers, years, and other noise terms
            var filteredTerms = terms.Where(term => !VersionRegex.IsMatch(term) && !NumberRegex.IsMatch(term)).ToList();

            // Example: "Stadium Pack v2.1 (2024)" splits into Stadium, Pack, v2, 1 and 2024. "1"
            // is too short, and v2 and 2024 are dropped as versions, leaving [Stadium, Pack]. The
            // order of first occurrence is kept and later sets the pair order in TryCombineTerms.
            return filteredTerms;
        }

        /// <summary>
        /// Finds all options that match a given search term.
        /// </summary>
        /// <param name="searchTerm">The term to search for.</param>
        /// <param name="availableOptions">Options to search in.</param>
        /// <returns>Options containing the search term.</returns>
        private List<ModOption> FindMatchingOptions(string searchTerm, List<ModOption> availableOptions)
        {
            // Case-insensitive substring match, so "Pack" also matches "Packs". Options with a
            // null Name never match.
            return availableOptions
                .Where(option => option.Name?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) == true)
                .ToList();
        }

        /// <summary>
        /// Selects the best search term from the analyzed terms based on effectiveness.
        /// </summary>
        /// <param name="termAnalysis">Dictionary of term analysis results.</param>
        /// <param name="originalTerms">Original list of extracted terms in priority order.</param>
        /// <param name="originalModName">Original mod name as fallback.</param>
        /// <returns>The best search term to use.</returns>
        private string SelectBestTerm(Dictionary<string, TermAnalysisResult> termAnalysis, 
            List<string> originalTerms, string originalModName)
        {
            // Filter to terms with at least one match
            var viableTerms = termAnalysis.Values.Where(analysis => analysis.MatchCount > 0).ToList();
            
            // Returns the full mod name when no extracted term hits any option.
            if (!viableTerms.Any())
            {
                _logger.LogDebug("No viable terms found, falling back to full mod name");
                return originalModName;
            }

            // Sort by preference: specific terms with reasonable counts first
            var prioritizedTerms = viableTerms
                .Where(analysis => !analysis.IsCommonTerm && analysis.MatchCount <= MaxFocusedResults)
                .OrderBy(analysis => analysis.MatchCount) // Prefer fewer results (more specific)
                .ThenByDescending(analysis => CountCrossReferences(analysis, viableTerms)) // Prefer terms that co-occur with others
                .ToList();

            // Succeeds when at least one non-common term has between 1 and 50 matches. Ties on
            // match count go to the term whose options also mention other viable terms.
            if (prioritizedTerms.Any())
            {
                var bestTerm = prioritizedTerms.First().Term;
                _logger.LogDebug("Selected prioritized term '{Term}' with {Count} matches", 
                    bestTerm, prioritizedTerms.First().MatchCount);
                return bestTerm;
            }

            // If no ideal term found, try to find the best compromise
            var fallbackTerm = viableTerms
                .OrderBy(analysis => analysis.MatchCount)
                .ThenBy(analysis => analysis.IsCommonTerm ? 1 : 0) // Non-common terms first
                .First();

            // If the fallback still has too many results, try to combine terms intelligently
            if (fallbackTerm.MatchCount > MaxFocusedResults && viableTerms.Count > 1)
            {
                // Reached only when every viable term is common or has more than 50 matches, and
                // the fewest-match term still exceeds 50.
                var combinedTerm = TryCombineTerms(viableTerms, originalTerms);
                if (!string.IsNullOrEmpty(combinedTerm))
                {
                    _logger.LogDebug("Using combined term '{CombinedTerm}' instead of '{SingleTerm}' (too many results: {Count})", 
                        combinedTerm, fallbackTerm.Term, fallbackTerm.MatchCount);
                    return combinedTerm;
                }
            }

            _logger.LogDebug("Selected fallback term '{Term}' with {Count} matches", 
                fallbackTerm.Term, fallbackTerm.MatchCount);
            return fallbackTerm.Term;
        }

        /// <summary>
        /// Counts how many cross-references exist between the analysis and other terms.
        /// </summary>
        /// <param name="analysis">The analysis to check.</param>
        /// <param name="allTerms">All term analyses.</param>
        /// <returns>Number of cross-references found.</returns>
        private int CountCrossReferences(TermAnalysisResult analysis, List<TermAnalysisResult> allTerms)
        {
            // Only the term itself is excluded. Terms are distinct ignoring case, so the ordinal
            // comparison cannot drop another term.
            var otherTerms = allTerms.Where(t => t.Term != analysis.Term).Select(t => t.Term).ToList();
            // Each option counts once, however many other terms its name contains.
            return analysis.MatchingOptions.Count(option => 
                otherTerms.Any(term => option.Name?.Contains(term, StringComparison.OrdinalIgnoreCase) == true));
        }

        /// <summary>
        /// Attempts to combine multiple terms to get more focused search results.
        /// </summary>
        /// <param name="viableTerms">The viable terms to combine.</param>
        /// <param name="originalTerms">Original terms in priority order.</param>
        /// <returns>Combined search term or null if no good combination found.</returns>
        private string TryCombineTerms(List<TermAnalysisResult> viableTerms, List<string> originalTerms)
        {
            // Look for term pairs that might reduce results
            var specificTerms = viableTerms
                .Where(analysis => !analysis.IsCommonTerm)
                .OrderBy(analysis => analysis.MatchCount)
                .Take(2)
                .ToList();

            // Needs two non-common viable terms. Otherwise null is returned and the caller keeps
            // the single fallback term.
            if (specificTerms.Count >= 2)
            {
                // Use terms in their original priority order
                var combinedTerms = originalTerms
                    .Where(term => specificTerms.Any(st => st.Term.Equals(term, StringComparison.OrdinalIgnoreCase)))
                    .Take(2)
                    .ToList();

                // The two lowest-count terms are re-read from originalTerms so they follow the mod
                // name's word order. For example, Kits and Stadium join as "Kits Stadium".
                if (combinedTerms.Count >= 2)
                {
                    return string.Join(" ", combinedTerms);
                }
            }

            return null;
        }

        // Compiled regex for better performance
        private static readonly Regex VersionRegex = new(@"^v?\d+(\.\d+)*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex NumberRegex = new(@"^\d+$", RegexOptions.Compiled);

        /// <summary>
        /// Helper class for term analysis results.
        /// </summary>
        private class TermAnalysisResult
        {
            public string Term { get; set; } = string.Empty;
            public int MatchCount { get; set; }
            public List<ModOption> MatchingOptions { get; set; } = new();
            public bool IsCommonTerm { get; set; }
        }
    }
}
