namespace FCModHub.Services;

/// <summary>
/// Owns the app-session switch of the experimental online features and its monotonic generation.
/// </summary>
public interface IExperimentalFeatureGate
{
    bool IsAvailable { get; }

    bool IsEnabled { get; }

    /// <summary>
    /// Compare Generation values to tell whether the gate changed since an earlier read.
    /// </summary>
    long Generation { get; }

    CancellationToken DisabledToken { get; }

    event EventHandler? Changed;

    void SetEnabled(bool enabled);
}
