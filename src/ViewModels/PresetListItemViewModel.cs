using System.Collections.ObjectModel;
using ReactiveUI;

namespace FCModHub.ViewModels
{
    /// <summary>
    /// Per-preset row shown in the preset switcher ListBox. Carries the
    /// preset's name, the target FMM profile it's bound to, and the list
    /// of FMM profiles available to bind it to.
    /// </summary>
    public class PresetListItemViewModel : ViewModelBase
    {
        private string _targetFmmProfile;
        private bool _isProfileSelectionEnabled;
        private bool _suppressChangeCallback;

        /// <summary>
        /// Preset name. Immutable for the row's lifetime.
        /// </summary>
        public string PresetName { get; }

        /// <summary>
        /// True when at least one FMM profile is available to pick.
        /// False keeps the picker visible but prevents binding.
        /// </summary>
        public bool IsProfileSelectionEnabled
        {
            get => _isProfileSelectionEnabled;
            private set => this.RaiseAndSetIfChanged(ref _isProfileSelectionEnabled, value);
        }

        /// <summary>
        /// Target FMM profile binding. Setting a different value invokes
        /// <see cref="OnTargetProfileChanged"/> unless the change is
        /// made silently.
        /// </summary>
        public string TargetFmmProfile
        {
            get => _targetFmmProfile;
            set
            {
                var next = value ?? string.Empty;
                // The ordinal check means a case-only change still counts as new and fires the
                // callback. ReplaceAvailableFmmProfiles, by contrast, matches names ignoring case.
                if (string.Equals(_targetFmmProfile, next, StringComparison.Ordinal))
                {
                    return;
                }

                this.RaiseAndSetIfChanged(ref _targetFmmProfile, next);
                if (!_suppressChangeCallback)
                {
                    // The callback always receives the normalised value, never null.
                    OnTargetProfileChanged?.Invoke(PresetName, next);
                }
            }
        }

        /// <summary>
        /// Callback fired when the user picks a different
        /// <see cref="TargetFmmProfile"/>. May be left null; the
        /// ViewModel still updates locally.
        /// </summary>
        public Action<string, string>? OnTargetProfileChanged { get; set; }

        /// <summary>
        /// FMM profile names offered to the picker. Refreshed via
        /// <see cref="ReplaceAvailableFmmProfiles"/>.
        /// </summary>
        public ObservableCollection<string> AvailableFmmProfiles { get; } = new();

        public PresetListItemViewModel(
            string presetName,
            string targetFmmProfile,
            IEnumerable<string> availableFmmProfiles)
        {
            PresetName = presetName;
            // This is written straight to the field and then passed through
            // ReplaceAvailableFmmProfiles, which turns null into empty and adopts the list's
            // spelling. No callback can fire yet because OnTargetProfileChanged is still
            // unassigned.
            _targetFmmProfile = targetFmmProfile;
            ReplaceAvailableFmmProfiles(availableFmmProfiles);
        }

        /// <summary>
        /// Updates the backing binding without invoking the user-facing callback.
        /// Used when a list rebuild restores the picker from persisted state.
        /// </summary>
        public void SetTargetFmmProfileSilently(string targetFmmProfile)
        {
            // The flag is reset in finally so that an exception from a change handler cannot leave
            // callbacks muted.
            _suppressChangeCallback = true;
            try
            {
                TargetFmmProfile = targetFmmProfile;
            }
            finally
            {
                _suppressChangeCallback = false;
            }
        }

        /// <summary>
        /// Replaces the discovered FMM profile list while keeping the
        /// bound profile selected when it is still available.
        /// </summary>
        public void ReplaceAvailableFmmProfiles(IEnumerable<string> profileNames)
        {
            var originalTargetFmmProfile = TargetFmmProfile;
            // Blank names are dropped and the rest trimmed before de-duplication, so " Main" and
            // "main" collapse into one entry. Distinct keeps the first spelling it sees.
            var normalized = profileNames
                .Where(profileName => !string.IsNullOrWhiteSpace(profileName))
                .Select(profileName => profileName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The count comparison short-circuits the element check. The ordinal comparison means
            // a reorder or a case change rebuilds the list.
            var listChanged = AvailableFmmProfiles.Count != normalized.Count ||
                !AvailableFmmProfiles.SequenceEqual(normalized, StringComparer.Ordinal);

            _suppressChangeCallback = true;
            try
            {
                if (listChanged)
                {
                    AvailableFmmProfiles.Clear();
                    foreach (var profileName in normalized)
                    {
                        AvailableFmmProfiles.Add(profileName);
                    }
                }

                IsProfileSelectionEnabled = normalized.Count > 0;

                // The case-insensitive lookup adopts the list's spelling of the bound name. When
                // the name is gone, the old binding is kept rather than cleared. Example: target
                // "main" with list ["Main"] becomes "Main" without firing the callback.
                var nextTargetFmmProfile = normalized.FirstOrDefault(profileName =>
                    string.Equals(profileName, originalTargetFmmProfile, StringComparison.OrdinalIgnoreCase));
                TargetFmmProfile = nextTargetFmmProfile ?? originalTargetFmmProfile;
                // This is raised unconditionally so the picker re-reads the selection even when
                // the value is unchanged, such as after its items were cleared and re-added.
                this.RaisePropertyChanged(nameof(TargetFmmProfile));
            }
            finally
            {
                _suppressChangeCallback = false;
            }
        }

    }
}
