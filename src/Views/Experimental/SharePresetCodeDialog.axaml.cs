/*
 * Shows a dialog window that closes itself when its view model's close command emits, and disposes
 * that view model once the window has closed.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels.Experimental;
using ReactiveUI;

namespace FCModHub.Views.Experimental;

public partial class SharePresetCodeDialog : ReactiveWindow<SharePresetCodeViewModel>
{
    public SharePresetCodeDialog()
    {
        InitializeComponent();
        // The subscription is made only on activation and is disposed on deactivation; if no view
        // model is set by then, nothing is subscribed.
        this.WhenActivated(disposables =>
        {
            ViewModel?
                .CloseCommand
                .Subscribe(_ => Close())
                .DisposeWith(disposables);
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        ViewModel?.Dispose();
        base.OnClosed(e);
    }
}
