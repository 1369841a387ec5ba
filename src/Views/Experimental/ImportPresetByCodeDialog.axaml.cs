/*
 * Closes the dialog with whatever non-null result the view model's confirm command emits, or with
 * null when its cancel command fires, then disposes the view model after closing. Both
 * subscriptions are made on each activation and released with that activation's disposables.
 */
using System;
using System.Reactive.Disposables;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels.Experimental;
using ReactiveUI;

namespace FCModHub.Views.Experimental;

public partial class ImportPresetByCodeDialog : ReactiveWindow<ImportPresetByCodeViewModel>
{
    public ImportPresetByCodeDialog()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            if (ViewModel is { } viewModel)
            {
                viewModel.ConfirmImportCommand.Subscribe(result =>
                    {
                        // A null confirm result leaves the dialog open.
                        if (result is not null)
                        {
                            Close(result);
                        }
                    })
                    .DisposeWith(disposables);
            }

            if (ViewModel is { } cancelViewModel)
            {
                cancelViewModel.CancelCommand.Subscribe(_ => Close(null)).DisposeWith(disposables);
            }
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        // Runs on every close path, including cancel and window-close.
        ViewModel?.Dispose();
        base.OnClosed(e);
    }
}
