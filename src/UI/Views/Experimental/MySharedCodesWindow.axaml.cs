/*
 * Window code-behind whose copy buttons put a share item's display code on the clipboard.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FCModHub.ViewModels.Experimental;

namespace FCModHub.UI.Views.Experimental;

public partial class MySharedCodesWindow : Window
{
    public MySharedCodesWindow()
    {
        InitializeComponent();
    }

    private async void CopyCode_OnClick(object? sender, RoutedEventArgs e)
    {
        // Only clicks from controls bound to a share item are acted on.
        if (sender is not Control { DataContext: SharedCodeItemViewModel share })
            return;

        // Without a top level or clipboard, nothing is copied.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(share.DisplayCode);
    }
}
