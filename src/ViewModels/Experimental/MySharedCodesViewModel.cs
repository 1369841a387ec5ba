/*
 * Loads the share operations recorded on this PC from the sharing service and lets the user retry
 * a pending upload, stop sharing an active code, or copy a code to the clipboard. Each command's
 * availability comes from CanUseOnline or IsBusy combined with flags on the selected
 * SharedCodeItemViewModel, which derives display text and permissions from one
 * ShareOperationSummary. Stopping is a two-step flow: StopSharingCommand only raises
 * ShowStopSharingConfirmation, and ConfirmStopSharingCommand performs the revoke. After a retry or
 * a revoke, the history is fetched again and the same operation is reselected by its id.
 */
using FCModHub.Models.Online;
using FCModHub.Services;
using FCModHub.Services.Online;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace FCModHub.ViewModels.Experimental;

/// <summary>
/// Manages codes created on this PC.
/// </summary>
public sealed class MySharedCodesViewModel : ExperimentalDialogViewModel
{
    private readonly IPresetShareService _sharing;
    private readonly IClipboardService _clipboard;

    public MySharedCodesViewModel(
        IPresetShareService sharing,
        IExperimentalFeatureGate gate,
        IClipboardService clipboard)
        : base(gate)
    {
        _sharing = sharing;
        _clipboard = clipboard;
        // Retry is enabled only while online use is allowed and the selected item is pending;
        // DistinctUntilChanged stops the same value from being pushed again.
        RetryUploadCommand = ReactiveCommand.CreateFromTask(
            RetryUploadAsync,
            this.WhenAnyValue(
                    x => x.CanUseOnline,
                    x => x.SelectedShare,
                    (online, selected) => online && (selected?.CanRetry ?? false))
                .DistinctUntilChanged());
        // This command only opens the confirmation prompt; nothing is revoked until
        // ConfirmStopSharingCommand runs.
        StopSharingCommand = ReactiveCommand.Create(
            () => ShowStopSharingConfirmation = true,
            this.WhenAnyValue(
                    x => x.CanUseOnline,
                    x => x.SelectedShare,
                    (online, selected) => online && (selected?.CanRevoke ?? false))
                .DistinctUntilChanged());
        // The confirmation flag must still be set, so changing the selection, which clears the
        // flag, disables this command.
        ConfirmStopSharingCommand = ReactiveCommand.CreateFromTask(
            StopSharingAsync,
            this.WhenAnyValue(
                    x => x.CanUseOnline,
                    x => x.ShowStopSharingConfirmation,
                    x => x.SelectedShare,
                    (online, confirmed, selected) =>
                        online && confirmed && (selected?.CanRevoke ?? false))
                .DistinctUntilChanged());
        KeepSharingCommand = ReactiveCommand.Create(() => ShowStopSharingConfirmation = false);
        // Copy depends on IsBusy rather than CanUseOnline, because it only touches the clipboard
        // and never calls the sharing service.
        CopyCodeCommand = ReactiveCommand.CreateFromTask(
            CopyCodeAsync,
            this.WhenAnyValue(
                    x => x.IsBusy,
                    x => x.SelectedShare,
                    (busy, selected) => !busy && (selected?.CanCopy ?? false))
                .DistinctUntilChanged());
        CloseCommand = ReactiveCommand.Create(() => { });

        // Registering every command on Subscriptions ties its lifetime to that shared container.
        RetryUploadCommand.DisposeWith(Subscriptions);
        StopSharingCommand.DisposeWith(Subscriptions);
        ConfirmStopSharingCommand.DisposeWith(Subscriptions);
        KeepSharingCommand.DisposeWith(Subscriptions);
        CopyCodeCommand.DisposeWith(Subscriptions);
        CloseCommand.DisposeWith(Subscriptions);
    }

    public ObservableCollection<SharedCodeItemViewModel> Shares { get; } = [];
    public bool HasShares => Shares.Count > 0;

    /// <summary>
    /// For example, an empty list shows the prompt text, and three shares give "3 codes created on
    /// this PC."
    /// </summary>
    public string FooterSummary => Shares.Count switch
    {
        0 => "Codes you create on this PC appear here.",
        1 => "1 code created on this PC.",
        var count => $"{count} codes created on this PC."
    };

    private SharedCodeItemViewModel? _selectedShare;
    public SharedCodeItemViewModel? SelectedShare
    {
        get => _selectedShare;
        set
        {
            // The confirmation is cleared on every assignment, even when the value is unchanged.
            // The text is refreshed as well, because it embeds the selected code.
            this.RaiseAndSetIfChanged(ref _selectedShare, value);
            ShowStopSharingConfirmation = false;
            this.RaisePropertyChanged(nameof(StopSharingConfirmationText));
        }
    }

    private bool _showStopSharingConfirmation;
    public bool ShowStopSharingConfirmation
    {
        get => _showStopSharingConfirmation;
        private set => this.RaiseAndSetIfChanged(ref _showStopSharingConfirmation, value);
    }

    /// <summary>
    /// With no selection, the code part of this text is empty.
    /// </summary>
    public string StopSharingConfirmationText =>
        $"Stop sharing {SelectedShare?.DisplayCode}? Nobody can import it after this. Presets that were already imported are not affected.";

    public ReactiveCommand<Unit, Unit> RetryUploadCommand { get; }
    public ReactiveCommand<Unit, bool> StopSharingCommand { get; }
    public ReactiveCommand<Unit, Unit> ConfirmStopSharingCommand { get; }
    public ReactiveCommand<Unit, bool> KeepSharingCommand { get; }
    public ReactiveCommand<Unit, Unit> CopyCodeCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public async Task InitializeAsync()
    {
        // Returns early while a load or action is running, so two overlapping loads never both
        // fill Shares.
        if (IsDisposed || IsBusy)
            return;

        IsBusy = true;
        try
        {
            var result = await _sharing.GetMySharesAsync(LifetimeToken);
            // The view model may have been disposed during the await, so no state is touched after
            // that.
            if (IsDisposed)
            {
                return;
            }

            // On failure, the existing Shares list is left as it was.
            if (!result.IsSuccess || result.Value is null)
            {
                ErrorMessage = result.Error?.Message
                               ?? "The local shared-code history could not be opened.";
                return;
            }

            SetHistory(result.Value);
        }
        catch (OperationCanceledException) when (IsDisposed)
        {
        }
        catch (Exception)
        {
            // Any other failure is reduced to a fixed message, and the exception is dropped.
            if (!IsDisposed)
                ErrorMessage = "Shared-code history could not be opened.";
        }
        finally
        {
            // IsBusy is left as it is once the view model has been disposed.
            if (!IsDisposed)
                IsBusy = false;
        }
    }

    internal async Task RetryUploadAsync()
    {
        await RunOnlineAsync(async action =>
        {
            // The selection is captured once, so the reload after the await reselects this
            // operation even if SelectedShare changes in the meantime.
            var selected = SelectedShare;
            if (selected?.CanRetry != true)
                return;

            ShowStopSharingConfirmation = false;
            var result = await _sharing.UploadAsync(selected.OperationId, action.CancellationToken);
            // Results of an action that is no longer current are discarded without touching any
            // state.
            if (!action.IsCurrent)
                return;

            if (!result.IsSuccess || result.Value is null)
            {
                ErrorMessage = result.Error?.Message ?? "The pending upload could not be completed.";
                return;
            }

            // The success status is set only if the reload did not set ErrorMessage.
            await ReloadHistoryAsync(action, selected.OperationId);
            if (action.IsCurrent && !HasError)
                StatusMessage = "Upload completed.";
        });
    }

    internal async Task StopSharingAsync()
    {
        await RunOnlineAsync(async action =>
        {
            var selected = SelectedShare;
            // Rechecks the confirmation flag, so calling this without the prompt having been
            // opened does nothing.
            if (!ShowStopSharingConfirmation || selected?.CanRevoke != true)
                return;

            // The prompt is closed before the network call starts.
            ShowStopSharingConfirmation = false;
            var result = await _sharing.RevokeAsync(selected.OperationId, action.CancellationToken);
            if (!action.IsCurrent)
                return;

            // A successful call that returns false is treated as a failure too.
            if (!result.IsSuccess || !result.Value)
            {
                ErrorMessage = result.Error?.Message
                               ?? "Sharing could not be stopped. You can retry.";
                return;
            }

            await ReloadHistoryAsync(action, selected.OperationId);
            if (action.IsCurrent && !HasError)
                StatusMessage = "Sharing stopped. Existing copies remain.";
        });
    }

    private async Task ReloadHistoryAsync(OnlineAction action, Guid selectedOperation)
    {
        var refreshed = await _sharing.GetMySharesAsync(action.CancellationToken);
        if (!action.IsCurrent)
            return;

        // The revoke or upload has already happened at this point; only the list stays stale.
        if (!refreshed.IsSuccess || refreshed.Value is null)
        {
            ErrorMessage = refreshed.Error?.Message
                           ?? "The operation completed, but the local history could not be refreshed.";
            return;
        }

        SetHistory(refreshed.Value, selectedOperation);
    }

    private void SetHistory(
        IReadOnlyList<ShareOperationSummary> summaries,
        Guid? selectedOperation = null)
    {
        // Items are rebuilt from scratch, and each summary gets a fresh wrapper.
        Shares.Clear();
        foreach (var summary in summaries)
            Shares.Add(new(summary));

        // For example, after a revoke of operation X, X is selected again if it is still listed.
        // On the first load, selectedOperation is null, so the first item is chosen. An empty list
        // gives null. Because this goes through the setter, the confirmation is also cleared.
        SelectedShare = Shares.FirstOrDefault(share => share.OperationId == selectedOperation)
                        ?? Shares.FirstOrDefault();
        // HasShares and FooterSummary are computed from Shares and raise no notification of their
        // own.
        this.RaisePropertyChanged(nameof(HasShares));
        this.RaisePropertyChanged(nameof(FooterSummary));
    }

    private async Task CopyCodeAsync()
    {
        var selected = SelectedShare;
        // Unlike retry and revoke, this does not go through RunOnlineAsync, so it checks IsBusy
        // and disposal itself.
        if (IsDisposed || IsBusy || selected?.CanCopy != true)
            return;

        try
        {
            await _clipboard.SetTextAsync(selected.DisplayCode);
            if (!IsDisposed)
                StatusMessage = "Code copied.";
        }
        catch (Exception)
        {
            if (!IsDisposed)
                ErrorMessage = "The clipboard is unavailable. Select and copy the code manually.";
        }
    }

    protected override void OnOnlineDisabled()
    {
        // Hides a pending stop-sharing prompt when online use turns off.
        ShowStopSharingConfirmation = false;
    }
}

/// <summary>
/// Wraps one summary read-only. Every property is computed on read, and IsExpired compares against
/// the current UTC time, so it can become true without any change notification.
/// </summary>
public sealed class SharedCodeItemViewModel
{
    private readonly ShareOperationSummary _summary;

    public SharedCodeItemViewModel(ShareOperationSummary summary)
    {
        _summary = summary;
    }

    public Guid OperationId => _summary.OperationId;
    public string PresetName => _summary.PresetName;
    /// <summary>
    /// A null or empty code is shown as "Pending upload" instead of a formatted code.
    /// </summary>
    public string DisplayCode => _summary.Code is { Length: > 0 } code
        ? SharingContract.FormatCode(code)
        : "Pending upload";

    /// <summary>
    /// A Shared operation whose expiry time has passed counts as expired, just like the Expired
    /// state.
    /// </summary>
    public bool IsExpired =>
        _summary.State == ShareOperationState.Expired
        || (_summary.State == ShareOperationState.Shared
            && _summary.ExpiresAt <= DateTimeOffset.UtcNow);

    public bool IsActive => _summary.State == ShareOperationState.Shared && !IsExpired;

    /// <summary>
    /// Expiry is checked first, so a Shared item past its expiry shows "Expired". Any state that is
    /// not Pending or Revoked, including Shared, shows "Active".
    /// </summary>
    public string StateText => IsExpired
        ? "Expired"
        : _summary.State switch
        {
            ShareOperationState.Pending => "Pending",
            ShareOperationState.Revoked => "Stopped sharing",
            _ => "Active"
        };

    public string ExpiresText => _summary.ExpiresAt is { } expiresAt
        ? $"Auto-deletes after {expiresAt.ToLocalTime():g}"
        : "Auto-deletes 30 days after upload";

    public bool CanRetry => _summary.State == ShareOperationState.Pending;
    /// <summary>
    /// Revoking requires a code, but not that the share is unexpired. An expired Shared item can
    /// therefore still be revoked, but it cannot be copied.
    /// </summary>
    public bool CanRevoke => _summary.State == ShareOperationState.Shared && !string.IsNullOrEmpty(_summary.Code);
    public bool CanCopy => CanRevoke && !IsExpired;
}
