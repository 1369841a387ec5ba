/*
 * Hosts a dialog window that closes when its view model raises a close interaction, passing the
 * interaction's input out as the dialog result. The handler is registered on each activation and
 * disposed on deactivation. Pressing the left button on the title bar drags the window.
 */
using System.Reactive;
using System.Reactive.Disposables;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels;
using ReactiveUI;

namespace FCModHub.Views;

public partial class ApplyModsDialog : ReactiveWindow<ApplyModsDialogViewModel>
{
    public ApplyModsDialog()
    {
        InitializeComponent();
        TitleBarGrid.PointerPressed += TitleBarGrid_PointerPressed;

        this.WhenActivated(disposables =>
        {
            // If no view model is set at activation, no close handler is registered.
            if (ViewModel is null)
            {
                return;
            }

            ViewModel.CloseDialogInteraction
                .RegisterHandler(interaction =>
                {
                    // The interaction's input becomes the window's close result; setting the
                    // output then completes the interaction for the view model.
                    Close(interaction.Input);
                    interaction.SetOutput(Unit.Default);
                })
                .DisposeWith(disposables);
        });
    }

    private void TitleBarGrid_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var currentPoint = e.GetCurrentPoint(this);
        // Only the left button starts a window drag.
        if (currentPoint.Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
