/*
 * Turns one ranked source-path candidate into display text and a command. The constructor computes
 * the folder name, the summary and the evidence once. It wraps the caller's async callback in a
 * command that always passes back this same candidate. Version-discovery candidates get a fixed
 * summary; every other method shows a confidence percentage and a method label.
 */
using System.IO;
using System.Reactive;
using FCModHub.Models;
using ReactiveUI;

namespace FCModHub.ViewModels
{
    public class SourcePathCandidateViewModel
    {
        private readonly SourcePathCandidate _candidate;

        public string FolderName { get; }

        public string Path => _candidate.Path;

        public string MatchSummary { get; }

        public string Evidence { get; }

        public ReactiveCommand<Unit, Unit> UseCommand { get; }

        public SourcePathCandidateViewModel(
            SourcePathCandidate candidate,
            Func<SourcePathCandidate, Task> useCandidateAsync)
        {
            _candidate = candidate;
            FolderName = GetFolderName(candidate.Path);
            MatchSummary = FormatMatchSummary(candidate);
            Evidence = FormatEvidence(candidate);
            // The command invokes the callback with the candidate captured here, not one taken
            // from command arguments.
            UseCommand = ReactiveCommand.CreateFromTask(() => useCandidateAsync(candidate));
        }

        private static string GetFolderName(string path)
        {
            // Trailing separators are trimmed first so GetFileName returns the last folder, e.g.
            // "C:\Mods\Pack\" gives "Pack"; a blank name falls back to the trimmed path.
            var trimmed = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            var folderName = System.IO.Path.GetFileName(trimmed);
            return !string.IsNullOrWhiteSpace(folderName) ? folderName : trimmed;
        }

        private static string FormatMethod(SourcePathResolutionMethod method)
        {
            // Enum values without a label fall back to their enum name.
            return method switch
            {
                SourcePathResolutionMethod.Marker => "saved folder marker",
                SourcePathResolutionMethod.SiblingSearch => "folder match",
                SourcePathResolutionMethod.CatalogueFingerprint => "mod list match",
                SourcePathResolutionMethod.VersionDiscovery => "possible alternate source",
                SourcePathResolutionMethod.ExistingPath => "saved path",
                _ => method.ToString()
            };
        }

        private static string FormatMatchSummary(SourcePathCandidate candidate)
        {
            if (candidate.Method == SourcePathResolutionMethod.VersionDiscovery)
            {
                return "Possible update candidate";
            }

            // P0 renders a 0–1 confidence as a whole percentage, e.g. 0.9 with SiblingSearch gives
            // "90% match - folder match" under an English culture.
            return $"{candidate.Confidence:P0} match - {FormatMethod(candidate.Method)}";
        }

        private static string FormatEvidence(SourcePathCandidate candidate)
        {
            return candidate.Evidence;
        }
    }
}
