using Avalonia.Controls;

namespace FCModHub.Views;

/// <summary>
/// Yes/no dialog over a ConfirmDialogViewModel. The view model's close action closes the window
/// with its result; closing the window any other way gives false from ShowDialog&lt;bool&gt;.
/// </summary>
public partial class ConfirmDialogView : Window
{
    public ConfirmDialogView()
    {
        InitializeComponent();
    }
}
