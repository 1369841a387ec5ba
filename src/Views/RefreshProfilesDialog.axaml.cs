using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels;
using ReactiveUI;

namespace FCModHub.Views;

/// <summary>
/// Dialog for refreshing multiple modder profiles at once.
/// </summary>
public partial class RefreshProfilesDialog : ReactiveWindow<RefreshProfilesViewModel>
{
    public RefreshProfilesDialog()
    {
        InitializeComponent();

        // Everything registered here is disposed on deactivation, so these handlers stop once the
        // view deactivates.
        this.WhenActivated(disposables =>
        {
            ViewModel?.RefreshSelectedCommand
                .Subscribe(_ => { })
                .DisposeWith(disposables);

            ViewModel?.CancelCommand
                .Subscribe(_ => Close())
                .DisposeWith(disposables);

            // Handle close dialog interaction
            ViewModel?.CloseDialogInteraction.RegisterHandler(interaction =>
            {
                Close();
                // Setting an output marks the interaction handled; otherwise ReactiveUI makes the
                // caller's Handle throw.
                interaction.SetOutput(Unit.Default);
            }).DisposeWith(disposables);

            // Start version discovery once the window is activated (not in constructor/InitializeComponent)
            if (ViewModel != null)
            {
                // The returned task is not awaited, so activation completes while discovery
                // continues.
                ViewModel.StartVersionDiscoveryAsync();
            }
        });
    }
}
