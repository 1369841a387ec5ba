namespace FCModHub.Services;

/// <summary>
/// Runtime gate for the experimental online features. It behaves as the gameplay builder's gate
/// does, with availability taken from ReleasePolicy, and keeps its own state.
/// </summary>
public sealed class ExperimentalFeatureGate : IExperimentalFeatureGate
{
    private readonly GameplayBuilderFeatureGate _gate = new();

    public bool IsAvailable => _gate.IsAvailable;
    public bool IsEnabled => _gate.IsEnabled;
    public long Generation => _gate.Generation;
    public CancellationToken DisabledToken => _gate.DisabledToken;

    public event EventHandler? Changed
    {
        add => _gate.Changed += value;
        remove => _gate.Changed -= value;
    }

    public void SetEnabled(bool enabled) => _gate.SetEnabled(enabled);
}
