/*
 * Drives an online dialog that turns a share code into a local preset. The flow is: CodeInput
 * feeds FetchCommand, which fetches, validates and builds a Preview; ConfirmImportCommand then
 * converts the fetched preset into Result, tagged with the chosen FMM profile. Any edit to the
 * code, or loss of online access, clears the fetched state so that a stale preview cannot be
 * imported. Initialize fills the target-profile list and the selection, and the constructor first
 * calls it with no profiles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using FCModHub.Models;
using FCModHub.Models.Online;
using FCModHub.Services;
using FCModHub.Services.Online;
using ReactiveUI;

namespace FCModHub.ViewModels.Experimental;

public sealed class ImportPresetByCodeViewModel : ExperimentalDialogViewModel
{
    private readonly IPresetShareService _sharing;
    private string _codeInput = string.Empty;
    private SharedPresetPreviewViewModel? _preview;
    /// <summary>
    /// This field and _fetchedCode are set together after a successful fetch and cleared together
    /// in InvalidatePreview. Import needs both of them.
    /// </summary>
    private SharedPresetV1? _fetchedPreset;
    private string? _fetchedCode;
    private TargetFmmProfileChoice? _selectedTargetProfile;
    private string _discoveryMessage = string.Empty;
    private string _expiresText = string.Empty;

    public ObservableCollection<TargetFmmProfileChoice> TargetProfiles { get; } = new();

    public ImportPresetByCodeViewModel(
        IPresetShareService sharing,
        IExperimentalFeatureGate gate)
        : base(gate)
    {
        _sharing = sharing;
        // Fetching is enabled only while online access is usable and the code is not blank.
        FetchCommand = ReactiveCommand.CreateFromTask(
            FetchAsync,
            this.WhenAnyValue(
                x => x.CanUseOnline,
                x => x.CodeInput,
                (online, code) => online && !string.IsNullOrWhiteSpace(code)));
        // Confirming also needs a preview and a selected target profile.
        ConfirmImportCommand = ReactiveCommand.Create(
            CreateImportedPreset,
            this.WhenAnyValue(
                x => x.CanUseOnline,
                x => x.HasPreview,
                x => x.SelectedTargetProfile,
                (online, preview, target) => online && preview && target is not null));
        CancelCommand = ReactiveCommand.Create(() => { });
        // The commands are tied to Subscriptions so that they are disposed with the dialog.
        FetchCommand.DisposeWith(Subscriptions);
        ConfirmImportCommand.DisposeWith(Subscriptions);
        CancelCommand.DisposeWith(Subscriptions);
        // Seeds the list with just "Unassigned" until a caller supplies real profiles.
        Initialize([]);
    }

    public string CodeInput
    {
        get => _codeInput;
        set
        {
            // An ordinal comparison means only a real text change invalidates the preview.
            if (string.Equals(_codeInput, value, StringComparison.Ordinal))
                return;

            this.RaiseAndSetIfChanged(ref _codeInput, value);
            InvalidatePreview();
        }
    }

    public SharedPresetPreviewViewModel? Preview
    {
        get => _preview;
        private set
        {
            // HasPreview and FooterSummary are derived from Preview, so they are announced here as
            // well.
            this.RaiseAndSetIfChanged(ref _preview, value);
            this.RaisePropertyChanged(nameof(HasPreview));
            this.RaisePropertyChanged(nameof(FooterSummary));
        }
    }

    public bool HasPreview => Preview is not null;

    public string FooterSummary => Preview is null
        ? "Enter a share code to preview the preset before you import it."
        : $"Importing adds “{Preview.Name}” to your presets with {Preview.OptionCountText}.";

    public TargetFmmProfileChoice? SelectedTargetProfile
    {
        get => _selectedTargetProfile;
        set => this.RaiseAndSetIfChanged(ref _selectedTargetProfile, value);
    }

    public string DiscoveryMessage
    {
        get => _discoveryMessage;
        private set => this.RaiseAndSetIfChanged(ref _discoveryMessage, value);
    }

    public string ExpiresText
    {
        get => _expiresText;
        private set => this.RaiseAndSetIfChanged(ref _expiresText, value);
    }

    public Preset? Result { get; private set; }

    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> FetchCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, Preset?> ConfirmImportCommand { get; }
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CancelCommand { get; }

    /// <summary>
    /// The preset, when given, preselects its own target FMM profile.
    /// </summary>
    public void Initialize(
        IReadOnlyList<string> profiles,
        Preset? preset = null,
        string? emptyMessage = null)
    {
        // Calls made while disposed or during a running operation are ignored, which leaves the
        // list and the selection untouched.
        if (IsDisposed || IsBusy)
            return;

        TargetProfiles.Clear();
        // "Unassigned" always comes first and carries an empty value.
        var unassigned = new TargetFmmProfileChoice("Unassigned", string.Empty);
        TargetProfiles.Add(unassigned);
        // Blank names and ordinal duplicates are skipped. For example, "A", "", "A" yields a
        // single "A" choice.
        foreach (var profile in profiles
            .Where(profile => !string.IsNullOrWhiteSpace(profile))
            .Distinct(StringComparer.Ordinal))
        {
            TargetProfiles.Add(new TargetFmmProfileChoice(profile, profile));
        }

        // Preselects the choice whose value matches the preset's target. With no preset or no
        // match, it falls back to "Unassigned".
        SelectedTargetProfile = TargetProfiles.FirstOrDefault(profile =>
            string.Equals(profile.Value, preset?.TargetFmmProfile, StringComparison.Ordinal))
            ?? unassigned;
        // A count of one means only "Unassigned" exists. A caller-supplied message takes
        // precedence.
        DiscoveryMessage = emptyMessage ?? (TargetProfiles.Count == 1
            ? "No FMM profiles found."
            : string.Empty);
        Result = null;
    }

    /// <summary>
    /// Runs inside RunOnlineAsync, whose action supplies the cancellation token and the IsCurrent
    /// check used below.
    /// </summary>
    internal Task FetchAsync() => RunOnlineAsync(async action =>
    {
        InvalidatePreview();
        string normalizedCode;
        try
        {
            // An invalid code shows the contract's message and sends no request.
            normalizedCode = SharingContract.NormalizeCode(CodeInput);
        }
        catch (SharingContractException ex)
        {
            ErrorMessage = ex.Message;
            return;
        }

        // The raw input is captured so that edits made during the await can be detected.
        var requestedInput = CodeInput;
        var result = await _sharing.FetchAsync(normalizedCode, action.CancellationToken);
        // The result is dropped if a newer operation took over or the user changed the code
        // meanwhile.
        if (!action.IsCurrent || !string.Equals(requestedInput, CodeInput, StringComparison.Ordinal))
            return;
        if (!result.IsSuccess || result.Value is null)
        {
            ErrorMessage = result.Error?.Message ?? "This code could not be retrieved.";
            return;
        }

        try
        {
            // Validates the payload, then round-trips it through a preset with an empty profile so
            // that the preview reflects the converted form.
            SharingContract.Validate(result.Value.Preset);
            var preview = SharingContract.FromPreset(SharingContract.ToPreset(result.Value.Preset, string.Empty));
            // This must come before the assignments below, because the CodeInput setter calls
            // InvalidatePreview. Reordering these lines would wipe the new preview.
            CodeInput = SharingContract.FormatCode(normalizedCode);
            _fetchedPreset = preview;
            _fetchedCode = normalizedCode;
            Preview = new SharedPresetPreviewViewModel(preview);
            // The expiry is shown in local time using the short general date/time format.
            ExpiresText = $"Available until {result.Value.ExpiresAt.ToLocalTime():g}";
            StatusMessage = string.Empty;
        }
        catch (SharingContractException ex)
        {
            ErrorMessage = ex.Message;
        }
    });

    internal Preset? CreateImportedPreset()
    {
        // Rechecks every precondition directly, including that the selected profile still belongs
        // to the current list, since Initialize can replace that list.
        if (IsDisposed || !Gate.IsEnabled || IsBusy || _fetchedPreset is null || _fetchedCode is null || SelectedTargetProfile is null ||
            !TargetProfiles.Contains(SelectedTargetProfile))
            return null;

        // "Unassigned" contributes an empty target profile.
        Result = SharingContract.ToPreset(_fetchedPreset, SelectedTargetProfile.Value);
        return Result;
    }

    /// <summary>
    /// Losing online access discards the fetched preview and any result.
    /// </summary>
    protected override void OnOnlineDisabled() => InvalidatePreview();

    private void InvalidatePreview()
    {
        // Resets every piece of fetch-derived state so that nothing from an earlier code can be
        // imported.
        _fetchedPreset = null;
        _fetchedCode = null;
        Result = null;
        Preview = null;
        ExpiresText = string.Empty;
    }
}

public sealed record TargetFmmProfileChoice(string DisplayName, string Value)
{
    /// <summary>
    /// ToString returns the display name so that profile pickers show readable text.
    /// </summary>
    public override string ToString() => DisplayName;
}
