using Avalonia.Controls;

namespace FCModHub.Views.Experimental;

/// <summary>Settings editor for the shared, opt-in Experimental Features experience.</summary>
public partial class ExperimentalSettingsView : UserControl
{
    /// <summary>
    /// DataContext isn't set here; compiled bindings expect an ExperimentalSettingsViewModel.
    /// </summary>
    public ExperimentalSettingsView() => InitializeComponent();
}
