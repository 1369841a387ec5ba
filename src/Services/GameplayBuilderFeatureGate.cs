/*
 * Holds a lock-guarded on/off flag for the experimental builder features, capped by an
 * availability value fixed at construction. Each real change increments Generation, swaps in a new
 * source behind DisabledToken and raises Changed. Callers can use these to cancel work or detect
 * stale state.
 */
namespace FCModHub.Services;

/// <summary>
/// Runtime gate for the experimental gameplay builder features.
/// </summary>
public sealed class GameplayBuilderFeatureGate : IGameplayBuilderFeatureGate
{
    private readonly object _sync = new();
    private bool _enabled;
    private long _generation;
    private CancellationTokenSource _disabled = new();

    public GameplayBuilderFeatureGate()
        : this(ReleasePolicy.ExperimentalFeaturesAvailable)
    {
    }

    internal GameplayBuilderFeatureGate(bool featuresAvailable)
    {
        IsAvailable = featuresAvailable;
        // The gate starts disabled, so the initial token is already cancelled until
        // SetEnabled(true) succeeds.
        _disabled.Cancel();
    }

    public bool IsAvailable { get; }
    public bool IsEnabled { get { lock (_sync) { return _enabled; } } }
    public long Generation { get { lock (_sync) { return _generation; } } }
    public CancellationToken DisabledToken { get { lock (_sync) { return _disabled.Token; } } }
    public event EventHandler? Changed;

    public void SetEnabled(bool enabled)
    {
        // When the features are unavailable, every call becomes a request to disable, which has no
        // effect on an already disabled gate.
        enabled = enabled && IsAvailable;
        CancellationTokenSource oldSource;
        lock (_sync)
        {
            if (_enabled == enabled)
                return;
            oldSource = _disabled;
            _disabled = new CancellationTokenSource();
            // When disabling, the new source is created already cancelled, so tokens fetched while
            // disabled are born cancelled.
            if (!enabled)
                _disabled.Cancel();
            _enabled = enabled;
            _generation++;
        }
        // The old source is cancelled outside the lock, so registered callbacks never run while
        // _sync is held. Exceptions from those callbacks are swallowed, and the source is always
        // disposed.
        try { oldSource.Cancel(); } catch (AggregateException) { } finally { oldSource.Dispose(); }
        // Changed fires only after the new state is committed, and never for a no-op call.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
