using System.Collections.ObjectModel;
using FCModHub.Models;
using ReactiveUI;

namespace FCModHub.ViewModels
{
    /// <summary>
    /// View model for each profile row in the Profile Configuration view.
    /// Instead of exposing the raw profile data, this VM adds a selection checkbox.
    /// </summary>
    public class RefreshableProfileViewModel : ViewModelBase
    {
        private readonly Func<RefreshableProfileViewModel, SourcePathCandidate, Task> _useSourcePathCandidateAsync;
        private string _sourcePathCandidateSectionTitle = "Possible source folders";
        private bool _isSelected = true;
        private string _refreshStatus = string.Empty;
        private bool? _isRefreshSuccess;

        /// <summary>
        /// The underlying Profile model.
        /// </summary>
        public Profile Profile { get; }

        /// <summary>
        /// Display name of the profile.
        /// </summary>
        public string DisplayName => Profile.DisplayName;

        /// <summary>
        /// Logo/banner image path.
        /// </summary>
        public string LogoPath => Profile.LogoPath;
        
        /// <summary>
        /// Source path.
        /// </summary>
        public string SourcePath => Profile.SourcePath;

        /// <summary>
        /// The display string for creators, e.g. "by: XYZ".
        /// </summary>
        public string CreatorsText { get; }

        /// <summary>
        /// True when the refresh wizard has ranked source paths to show under this game.
        /// </summary>
        public bool HasSourcePathCandidates => SourcePathCandidates.Count > 0;

        /// <summary>
        /// Title shown above the inline source path candidate checkboxes.
        /// </summary>
        public string SourcePathCandidateSectionTitle
        {
            get => _sourcePathCandidateSectionTitle;
            private set => this.RaiseAndSetIfChanged(ref _sourcePathCandidateSectionTitle, value);
        }

        /// <summary>
        /// Top ranked source path candidates shown inline under this game.
        /// </summary>
        public ObservableCollection<SourcePathCandidateViewModel> SourcePathCandidates { get; } = new();

        /// <summary>
        /// Boolean for checkbox in the UI, indicating if this profile should be included in the updates.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }

        /// <summary>
        /// Message describing the refresh status for this profile (e.g. "Up to date", "Updated to 1.32", "Failed to update", etc.).
        /// </summary>
        public string RefreshStatus
        {
            get => _refreshStatus;
            set => this.RaiseAndSetIfChanged(ref _refreshStatus, value);
        }

        /// <summary>
        /// True when the last refresh operation for this game
        /// succeeded, false on failure, null before any refresh ran.
        /// </summary>
        /// <remarks>
        /// The row's status colour is derived from this so it comes from
        /// the actual outcome, not from parsing the
        /// <see cref="RefreshStatus"/> text.
        /// </remarks>
        public bool? IsRefreshSuccess
        {
            get => _isRefreshSuccess;
            set => this.RaiseAndSetIfChanged(ref _isRefreshSuccess, value);
        }

        public RefreshableProfileViewModel(
            Profile profile,
            Func<RefreshableProfileViewModel, SourcePathCandidate, Task> useSourcePathCandidateAsync)
        {
            Profile = profile;
            _useSourcePathCandidateAsync = useSourcePathCandidateAsync;

            // Logic for formatting the creators string
            if (!string.IsNullOrWhiteSpace(profile.Creator))
            {
                // This is computed once here, so later changes to the profile's creator are not
                // reflected.
                CreatorsText = $"by: {profile.Creator}";
            }
            else
            {
                CreatorsText = "Creator Unknown";
            }
        }

        public void SetSourcePathCandidates(IEnumerable<SourcePathCandidate> candidates)
        {
            // Only the first three are shown, so callers must pass candidates already in rank
            // order.
            var selectedCandidates = candidates.Take(3).ToList();
            SourcePathCandidates.Clear();

            // A single version-discovery entry switches the whole section to version wording.
            // Example: one version candidate plus two folder matches gives "Suggested new
            // versions", and a lone folder match gives "Suggested source folder". Empty input
            // yields the plural folder title with no rows.
            var hasVersionCandidate = selectedCandidates.Any(candidate =>
                candidate.Method == SourcePathResolutionMethod.VersionDiscovery);
            SourcePathCandidateSectionTitle = hasVersionCandidate
                ? selectedCandidates.Count == 1 ? "Suggested new version" : "Suggested new versions"
                : selectedCandidates.Count == 1 ? "Suggested source folder" : "Suggested source folders";

            foreach (var candidate in selectedCandidates)
            {
                SourcePathCandidates.Add(new SourcePathCandidateViewModel(
                    candidate,
                    sourcePathCandidate => _useSourcePathCandidateAsync(this, sourcePathCandidate)));
            }

            // HasSourcePathCandidates is derived from the collection count, so it has to be
            // announced by hand after the rebuild.
            this.RaisePropertyChanged(nameof(HasSourcePathCandidates));
        }

        public void ClearSourcePathCandidates()
        {
            // An already empty list returns early without notifications, and the title is left as
            // it is.
            if (SourcePathCandidates.Count == 0)
            {
                return;
            }

            SourcePathCandidates.Clear();
            // This matches the field initializer so a cleared row looks like a freshly built one.
            SourcePathCandidateSectionTitle = "Possible source folders";
            this.RaisePropertyChanged(nameof(HasSourcePathCandidates));
        }

        public void RefreshSourcePath()
        {
            // SourcePath passes straight through to Profile without change tracking, so callers
            // invoke this after updating Profile.SourcePath.
            this.RaisePropertyChanged(nameof(SourcePath));
        }
    }
}
