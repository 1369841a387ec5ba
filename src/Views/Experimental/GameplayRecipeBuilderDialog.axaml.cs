/*
 * Avalonia dialog window that closes itself with a non-null result from the view model's editor
 * command, or with null on cancel. Both subscriptions are made on activation and disposed on
 * deactivation, and the view model is disposed when the window closes.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using FCModHub.ViewModels.Experimental;
using ReactiveUI;

namespace FCModHub.Views.Experimental
{
    public partial class GameplayRecipeBuilderDialog : ReactiveWindow<GameplayRecipeBuilderViewModel>
    {
        public GameplayRecipeBuilderDialog()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
                var viewModel = ViewModel;
                // If no view model is set at activation, no subscriptions are made and neither
                // command closes the window.
                if (viewModel == null) return;

                viewModel.OpenEditorCommand.Subscribe(result =>
                {
                    // A null result leaves the dialog open.
                    if (result != null)
                    {
                        Close(result);
                    }
                }).DisposeWith(disposables);

                viewModel.CancelCommand.Subscribe(_ =>
                {
                    Close(null);
                }).DisposeWith(disposables);
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            // The window disposes its view model when it closes.
            ViewModel?.Dispose();
            base.OnClosed(e);
        }
    }
}
