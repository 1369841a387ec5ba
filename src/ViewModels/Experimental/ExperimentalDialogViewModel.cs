/*
 * Base view model for dialogs that run online requests behind an experimental feature gate,
 * exposing busy, error and status text for binding. Derived classes call RunOnlineAsync with a
 * delegate that receives an OnlineAction carrying a cancellation token and a freshness check. The
 * gate's Changed event updates IsOnlineEnabled on the main scheduler and, when the gate turns off,
 * cancels the running request. Dispose detaches from the gate and cancels every request tied to
 * the lifetime token.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using FCModHub.Services;
using ReactiveUI;

namespace FCModHub.ViewModels.Experimental;

public abstract class ExperimentalDialogViewModel : ViewModelBase, IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly IExperimentalFeatureGate _gate;

    /// <summary>
    /// Linked source of the request now running, kept so a gate shutdown can cancel it; null when
    /// idle.
    /// </summary>
    private CancellationTokenSource? _activeRequest;
    private bool _disposed;
    /// <summary>
    /// Incremented per started request; a request whose captured number no longer matches is stale.
    /// </summary>
    private long _requestSequence;
    private bool _isBusy;
    private bool _isOnlineEnabled;
    private string _errorMessage = string.Empty;
    private string _statusMessage = string.Empty;

    protected CompositeDisposable Subscriptions { get; } = new();

    protected ExperimentalDialogViewModel(IExperimentalFeatureGate gate)
    {
        _gate = gate;
        _isOnlineEnabled = gate.IsEnabled;
        _gate.Changed += OnGateChanged;
    }

    protected CancellationToken LifetimeToken => _lifetime.Token;

    protected bool IsDisposed => _disposed;

    protected IExperimentalFeatureGate Gate => _gate;

    public bool IsBusy
    {
        get => _isBusy;
        protected set
        {
            this.RaiseAndSetIfChanged(ref _isBusy, value);
            this.RaisePropertyChanged(nameof(CanUseOnline));
        }
    }

    public bool IsOnlineEnabled
    {
        get => _isOnlineEnabled;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isOnlineEnabled, value);
            this.RaisePropertyChanged(nameof(CanUseOnline));
            this.RaisePropertyChanged(nameof(IsOnlineDisabled));
        }
    }

    /// <summary>
    /// Recomputed through notifications raised by the IsBusy and IsOnlineEnabled setters.
    /// </summary>
    public bool CanUseOnline => !_disposed && IsOnlineEnabled && !IsBusy;

    public bool IsOnlineDisabled => !IsOnlineEnabled;

    public string ServiceUrl => "https://preset-api-staging.example/";

    public string ErrorMessage
    {
        get => _errorMessage;
        protected set
        {
            this.RaiseAndSetIfChanged(ref _errorMessage, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public string StatusMessage
    {
        get => _statusMessage;
        protected set
        {
            this.RaiseAndSetIfChanged(ref _statusMessage, value);
            this.RaisePropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    protected async Task RunOnlineAsync(Func<OnlineAction, Task> action)
    {
        // A second call while one is running returns at once, so at most one request runs per
        // instance.
        if (_disposed || IsBusy || !_gate.IsEnabled)
            return;

        long sequence = ++_requestSequence;
        long generation = _gate.Generation;
        // Cancels when the view model is disposed or when the gate's DisabledToken fires.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, _gate.DisabledToken);
        _activeRequest = cancellation;
        // IsCurrent goes false if the gate's Generation moves, e.g. from 3 to 4 mid-request, or on
        // disposal, disabling or cancellation.
        var context = new OnlineAction(
            cancellation.Token,
            () => !_disposed
                && sequence == _requestSequence
                && _gate.IsEnabled
                && _gate.Generation == generation
                && !cancellation.IsCancellationRequested);

        // Clearing old messages before raising IsBusy means each request starts with no leftover
        // text.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            await action(context);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // A failure from a request that is no longer current shows no message.
            if (context.IsCurrent)
                ErrorMessage = "The online operation could not be completed. Please try again.";
        }
        finally
        {
            // Clears the field only if no newer request has replaced it.
            if (_activeRequest == cancellation)
                _activeRequest = null;

            if (!_disposed && sequence == _requestSequence)
                IsBusy = false;
        }
    }

    private void OnGateChanged(object? sender, EventArgs e)
    {
        // Runs the update on RxApp.MainThreadScheduler so bound property changes are raised there.
        Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
        {
            if (_disposed)
                return;

            IsOnlineEnabled = _gate.IsEnabled;
            if (!IsOnlineEnabled)
            {
                _activeRequest?.Cancel();
                ErrorMessage = string.Empty;
                StatusMessage = "Online features are off. Enable them in Settings to make another request.";
                // Hook for derived classes, called after the base has cancelled and set its status
                // text.
                OnOnlineDisabled();
            }
        });
    }

    protected virtual void OnOnlineDisabled()
    {
    }

    public virtual void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed)
            return;

        _disposed = true;
        _gate.Changed -= OnGateChanged;
        // Cancelling before disposing lets running actions observe cancellation through
        // LifetimeToken.
        _lifetime.Cancel();
        Subscriptions.Dispose();
        _lifetime.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Passed to each action so it can stop on cancellation and check IsCurrent before writing
    /// results.
    /// </summary>
    protected sealed record OnlineAction(CancellationToken CancellationToken, Func<bool> CheckCurrent)
    {
        public bool IsCurrent => CheckCurrent();
    }
}
