using FCModHub.Services;
using ReactiveUI;

namespace FCModHub.ViewModels.Experimental;

/// <summary>
/// The two beta switches shown by ExperimentalSettingsView. They start from the gates' current
/// state and are only requests: the host's Save decides what reaches the gates.
/// </summary>
public sealed class ExperimentalSettingsViewModel : ViewModelBase
{
    private bool _experimentalEnabled;
    private bool _gameplayBuilderEnabled;

    public ExperimentalSettingsViewModel(
        IExperimentalFeatureGate experimentalFeatureGate,
        IGameplayBuilderFeatureGate gameplayBuilderFeatureGate)
    {
        _experimentalEnabled = experimentalFeatureGate.IsEnabled;
        _gameplayBuilderEnabled = gameplayBuilderFeatureGate.IsEnabled;
    }

    public bool ExperimentalEnabled
    {
        get => _experimentalEnabled;
        set => this.RaiseAndSetIfChanged(ref _experimentalEnabled, value);
    }

    public bool GameplayBuilderEnabled
    {
        get => _gameplayBuilderEnabled;
        set => this.RaiseAndSetIfChanged(ref _gameplayBuilderEnabled, value);
    }
}
