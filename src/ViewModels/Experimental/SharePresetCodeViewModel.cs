/*
 * Previews a local preset as it will be shared, then prepares and uploads it to obtain a share
 * code. Initialize must be called with a preset first: it resets any earlier result and builds the
 * preview, and without a preview CreateCodeCommand stays disabled. CreateCodeAsync runs inside
 * RunOnlineAsync and prepares an operation only when none is held, then uploads it and fills
 * ShareCode and ExpiryText. CopyCommand works from ShareCode alone, whatever the online state. All
 * commands and subscriptions are disposed through the base class's Subscriptions.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using FCModHub.Models;
using FCModHub.Models.Online;
using FCModHub.Services;
using FCModHub.Services.Online;
using ReactiveUI;

namespace FCModHub.ViewModels.Experimental;

/// <summary>
/// Dialog that previews a local preset as it will be shared, then prepares and uploads it to get a
/// share code.
/// </summary>
public sealed class SharePresetCodeViewModel : ExperimentalDialogViewModel
{
    private readonly IPresetShareService _sharing;
    private readonly IClipboardService _clipboard;
    /// <summary>
    /// Null until Initialize runs; CreateCodeAsync returns without doing anything while it is null.
    /// </summary>
    private Preset? _preset;
    /// <summary>
    /// Set once a prepare succeeds. A failed upload keeps it, so the next attempt retries the same
    /// operation instead of preparing another one.
    /// </summary>
    private Guid? _operationId;
    private SharedPresetPreviewViewModel? _preview;
    private string _shareCode = string.Empty;
    private string _expiryText = string.Empty;

    public SharePresetCodeViewModel(
        IPresetShareService sharing,
        IExperimentalFeatureGate gate,
        IClipboardService clipboard)
        : base(gate)
    {
        _sharing = sharing;
        _clipboard = clipboard;
        // Enabled only while online use is allowed, a preview exists and no code has been made
        // yet, so a finished share cannot be uploaded a second time.
        CreateCodeCommand = ReactiveCommand.CreateFromTask(
            CreateCodeAsync,
            this.WhenAnyValue(
                x => x.CanUseOnline,
                x => x.HasPreview,
                x => x.HasShareCode,
                (online, preview, shared) => online && preview && !shared));
        // Copying needs no online access, only an idle dialog and a code.
        CopyCommand = ReactiveCommand.CreateFromTask(
            CopyAsync,
            this.WhenAnyValue(
                x => x.IsBusy,
                x => x.HasShareCode,
                (busy, shared) => !busy && shared));
        CloseCommand = ReactiveCommand.Create(() => { });
        // IsFeatureDisabled has no setter of its own to raise the change, so it is re-raised here
        // whenever IsOnlineEnabled changes.
        this.WhenAnyValue(x => x.IsOnlineEnabled)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(IsFeatureDisabled)))
            .DisposeWith(Subscriptions);
        CreateCodeCommand.DisposeWith(Subscriptions);
        CopyCommand.DisposeWith(Subscriptions);
        CloseCommand.DisposeWith(Subscriptions);
    }

    public ReactiveCommand<Unit, Unit> CreateCodeCommand { get; }
    public ReactiveCommand<Unit, Unit> CopyCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public bool IsFeatureDisabled => IsOnlineDisabled;

    public SharedPresetPreviewViewModel? Preview
    {
        get => _preview;
        // HasPreview and FooterSummary are computed from Preview, so bindings to them are notified
        // along with it.
        private set
        {
            this.RaiseAndSetIfChanged(ref _preview, value);
            this.RaisePropertyChanged(nameof(HasPreview));
            this.RaisePropertyChanged(nameof(FooterSummary));
        }
    }

    public bool HasPreview => Preview is not null;

    public string ShareCode
    {
        get => _shareCode;
        private set
        {
            // Same pattern as Preview: HasShareCode and FooterSummary depend on this value.
            this.RaiseAndSetIfChanged(ref _shareCode, value);
            this.RaisePropertyChanged(nameof(HasShareCode));
            this.RaisePropertyChanged(nameof(FooterSummary));
        }
    }

    public bool HasShareCode => !string.IsNullOrEmpty(ShareCode);

    public string ExpiryText
    {
        get => _expiryText;
        private set => this.RaiseAndSetIfChanged(ref _expiryText, value);
    }

    /// <summary>
    /// After a prepared share failed to upload, the button retries that same share.
    /// </summary>
    public string CreateButtonText => _operationId is null ? "Create code" : "Retry upload";

    public string FooterSummary => Preview is null
        ? "Choose a preset to share."
        : HasShareCode
            ? $"“{Preview.Name}” is shared with {Preview.OptionCountText}."
            : $"Sharing “{Preview.Name}” with {Preview.OptionCountText}.";

    /// <summary>
    /// Shows the preset as the shared payload will carry it. A preset the contract rejects gets no
    /// preview, so no code can be created for it.
    /// </summary>
    public void Initialize(Preset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        // Ignored while disposed or while an operation is running, so a create in progress never
        // has its preset or operation id swapped out from under it.
        if (IsDisposed || IsBusy)
            return;

        _preset = preset;
        // A newly chosen preset must be prepared from scratch; the raise puts the button back to
        // "Create code".
        _operationId = null;
        this.RaisePropertyChanged(nameof(CreateButtonText));
        ShareCode = string.Empty;
        ExpiryText = string.Empty;
        ErrorMessage = string.Empty;
        try
        {
            Preview = new SharedPresetPreviewViewModel(SharingContract.FromPreset(preset));
        }
        catch (SharingContractException ex)
        {
            Preview = null;
            ErrorMessage = ex.Message;
        }
    }

    internal Task CreateCodeAsync() => RunOnlineAsync(async action =>
    {
        var preset = _preset;
        if (preset is null || Preview is null || HasShareCode)
            return;

        if (_operationId is null)
        {
            var prepared = await _sharing.PrepareAsync(preset, action.CancellationToken);
            // If the action is no longer current, its result is dropped so it cannot overwrite
            // newer state.
            if (!action.IsCurrent)
                return;
            if (!prepared.IsSuccess || prepared.Value is null)
            {
                ErrorMessage = prepared.Error?.Message ?? "The share could not be prepared.";
                return;
            }

            // Stored before the upload, so a failed upload leaves it set and the next click skips
            // PrepareAsync.
            _operationId = prepared.Value.OperationId;
            this.RaisePropertyChanged(nameof(CreateButtonText));
        }

        // _operationId is not null here: it was either held from an earlier prepare or set just
        // above.
        var uploaded = await _sharing.UploadAsync(_operationId.Value, action.CancellationToken);
        if (!action.IsCurrent)
            return;
        if (!uploaded.IsSuccess || uploaded.Value is null)
        {
            ErrorMessage = uploaded.Error?.Message
                           ?? "The upload could not be completed. You can retry it here or from My Shared Codes.";
            return;
        }

        // The expiry is shown in local time with the culture's general short date and time format.
        ShareCode = SharingContract.FormatCode(uploaded.Value.Code);
        ExpiryText = $"Auto-deletes after {uploaded.Value.ExpiresAt.ToLocalTime():g}";
        StatusMessage = "Code created.";
    });

    private async Task CopyAsync()
    {
        // Copy does not go through RunOnlineAsync, so it works while online features are off.
        if (IsDisposed || IsBusy || !HasShareCode)
            return;

        try
        {
            // IsDisposed is checked again after the await because the dialog may close while the
            // clipboard call is pending.
            await _clipboard.SetTextAsync(ShareCode);
            if (!IsDisposed)
                StatusMessage = "Code copied.";
        }
        catch (Exception)
        {
            if (!IsDisposed)
                ErrorMessage = "The clipboard is unavailable. Select and copy the code manually.";
        }
    }
}
