/*
 * Window that closes itself whenever its view model's CloseCommand emits, and disposes that view
 * model once closed.
 */
using System;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels.Experimental;
using ReactiveUI;

namespace FCModHub.Views.Experimental;

public partial class MySharedCodesDialog : ReactiveWindow<MySharedCodesViewModel>
{
    public MySharedCodesDialog()
    {
        InitializeComponent();

        // The subscription is tied to activation, so it is disposed on deactivation; with no
        // ViewModel set at activation, nothing closes the window.
        this.WhenActivated(disposables =>
        {
            ViewModel?.CloseCommand
                .Subscribe(_ => Close())
                .DisposeWith(disposables);
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        // The window ends the view model's lifetime here, so a view model cannot be reused after
        // this window closes.
        ViewModel?.Dispose();
        base.OnClosed(e);
    }
}
