/*
 * Dialog code-behind that lets Enter run the view model's fetch command, as long as the command
 * can currently execute.
 */
using System;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using FCModHub.ViewModels.Experimental;

namespace FCModHub.UI.Views.Experimental;

public partial class ImportPresetByCodeDialog : Window
{
    public ImportPresetByCodeDialog()
    {
        InitializeComponent();
        // Passing handledEventsToo lets Enter reach this handler even after a child such as a text
        // box has consumed it.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, handledEventsToo: true);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Return))
            return;

        if (DataContext is not ImportPresetByCodeViewModel viewModel)
            return;

        if (!((ICommand)viewModel.FetchCommand).CanExecute(null))
            return;

        e.Handled = true;
        // The command's Execute returns an observable, and Subscribe is what starts the fetch.
        viewModel.FetchCommand.Execute().Subscribe();
    }
}
