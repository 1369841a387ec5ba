using FCModHub.Models;
using ReactiveUI;

namespace FCModHub.ViewModels
{
    /// <summary>
    /// Wraps a ModOption for UI binding (rename, delete, add).
    /// </summary>
    /// <remarks>
    /// FMM's <c>mods.txt</c> numbering is the inverse of the row order,
    /// so the first mod row carries the highest priority number.
    /// </remarks>
    public class ModOptionViewModel : ViewModelBase
    {
        private readonly ModOption _mod;
        private int _priorityNumber;

        /// <summary>
        /// The wrapped <see cref="ModOption"/> record, exposed read-only.
        /// </summary>
        public ModOption Mod => _mod;

        /// <summary>
        /// Display name for the mod and the TreeView header.
        /// </summary>
        public string Name => _mod.Name;

        /// <summary>
        /// Description comment displayed in the edit form.
        /// </summary>
        public string Comment => _mod.Comment ?? string.Empty;

        /// <summary>
        /// True when the underlying <see cref="ModOption"/> is a
        /// display-only FMM separator.
        /// </summary>
        public bool IsSeparator => _mod.Separator;

        /// <summary>
        /// True for non-separator rows so the status icon column aligns
        /// with mod rows while leaving separator rows visually quiet.
        /// </summary>
        public bool ShowStatusIcon => !IsSeparator;

        /// <summary>
        /// True for non-separator rows so the fixed-width priority number
        /// column aligns mod icons without adding numbers to separators.
        /// </summary>
        public bool ShowPriorityNumber => !IsSeparator;

        /// <summary>
        /// FMM tag. Stored using FMM's raw bracket syntax, for example "[Recommended]".
        /// </summary>
        public string Tag
        {
            get => _mod.Tag ?? string.Empty;
            set
            {
                var val = value ?? string.Empty;
                // The compare is against the raw stored value, so the first assignment to a null
                // tag stores empty and raises even when nothing visible changes.
                if (_mod.Tag != val)
                {
                    _mod.Tag = val;
                    this.RaisePropertyChanged(nameof(Tag));
                    // DisplayLabel reads Tag for separator rows, so it has to be re-announced on
                    // every tag change.
                    this.RaisePropertyChanged(nameof(DisplayLabel));
                    this.RaisePropertyChanged(nameof(ShowStatusIcon));
                }
            }
        }

        /// <summary>
        /// Label shown in the mod list. Mods use their Name; FMM separators use their tag.
        /// </summary>
        public string DisplayLabel => IsSeparator ? (Tag ?? string.Empty) : Name;

        /// <summary>
        /// The mod row shows a busy bar in place of its name while this is true.
        /// </summary>
        public bool IsBusy { get; set; }

        /// <summary>
        /// Numeric mods-folder priority; separators keep 0.
        /// </summary>
        public int PriorityNumber
        {
            get => _priorityNumber;
            set => this.RaiseAndSetIfChanged(ref _priorityNumber, value);
        }

        /// <summary>
        /// Numbers the mod rows in descending order, so the first row in
        /// source order carries the highest number. Separator rows
        /// remain display-only and keep PriorityNumber = 0.
        /// </summary>
        /// <param name="options">All top-level and child mod rows in visible source order.</param>
        public static void UpdateFmmPriorityNumbers(IReadOnlyList<ModOptionViewModel> options)
        {
            // Only non-separator rows are counted, so the first mod row starts at the mod total
            // and the last mod row always ends at 1. An empty or separator-only list assigns only
            // zeros.
            var remaining = options.Count(option => !option.IsSeparator);

            foreach (var option in options)
            {
                // Post-decrement assigns the current value, then lowers it. Example: rows [A,
                // separator, B, C] give A=3, separator=0, B=2, C=1.
                option.PriorityNumber = option.IsSeparator ? 0 : remaining--;
            }
        }

        /// <summary>
        /// Author / modder byline shown under the mod name.
        /// </summary>
        public string Modder => _mod.Modder ?? string.Empty;

        /// <summary>
        /// Wraps an existing <see cref="ModOption"/>. Used when
        /// surfacing entries already pulled out of a profile.
        /// </summary>
        public ModOptionViewModel(ModOption mod)
        {
            _mod = mod ?? throw new ArgumentNullException(nameof(mod));
        }

        /// <summary>
        /// Copy constructor. Clones the wrapped <see cref="ModOption"/>
        /// (copying the <see cref="ModOption.RecipeBinding"/> record
        /// rather than sharing it) and copies the priority number.
        /// </summary>
        public ModOptionViewModel(ModOptionViewModel other)
        {
            // The constructors always set _mod, so this in effect rejects a null source.
            if (other?._mod is null) throw new ArgumentNullException(nameof(other));
            // This builds a new ModOption so rename and tag edits on the copy leave the source row
            // alone. The strings can be shared because they are immutable, and RecipeBinding gets
            // a shallow record copy through `with`.
            _mod = new ModOption
            {
                Name = other._mod.Name,
                Comment = other._mod.Comment,
                Category = other._mod.Category,
                Separator = other._mod.Separator,
                Tag = other._mod.Tag,
                Modder = other._mod.Modder,
                Status = other._mod.Status,
                SourcePath = other._mod.SourcePath,
                StatusDetail = other._mod.StatusDetail,
                RecipeBinding = other._mod.RecipeBinding is null
                    ? null
                    : other._mod.RecipeBinding with { }
            };
            // This is assigned to the field directly because the new object has no bindings yet
            // that would need a change notification.
            _priorityNumber = other._priorityNumber;
        }
    }
}
