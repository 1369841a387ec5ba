/*
 * Dialog window where the user picks profiles, closing with the picked set on save or with null on
 * cancel. Each time the window is activated, it subscribes to the view model's save and cancel
 * commands and registers handlers for two interactions, which open child dialogs modally with this
 * window as owner. All of these are disposed when the window deactivates. Pressing a profile card
 * toggles its selection, unless the press came from the card's link button.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using FCModHub.Services;
using FCModHub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Linq;
using Avalonia.VisualTree;

namespace FCModHub.Views;

public partial class ChangeProfileDialog : ReactiveWindow<ChangeProfileViewModel>
{
    public ChangeProfileDialog()
    {
        InitializeComponent();

        this.WhenActivated(disposables => 
        {
            var vm = ViewModel;
            // If no view model is set when the window activates, nothing is wired, so save and
            // cancel will not close the window.
            if (vm != null)
            {
                vm.SaveSelectionCommand.Subscribe(selectedProfiles =>
                {
                    // The value passed to Close becomes the result of the caller's ShowDialog;
                    // cancel passes null, which lets the caller tell the two outcomes apart.
                    Close(selectedProfiles);
                }).DisposeWith(disposables);
                
                vm.CancelCommand.Subscribe(_ =>
                {
                    Close(null);
                }).DisposeWith(disposables);

                vm.ShowConfigureDialogInteraction.RegisterHandler(async interaction =>
                {
                    var configVm = interaction.Input;
                    if (configVm != null)
                    {
                        // Services are looked up from App.Services each time the interaction
                        // fires, and either lookup may yield null.
                        var dialogService = App.Services?.GetService<IDialogService>();
                        var logger = App.Services?.GetService<ILogger<ChangeProfileDialog>>();
                        if (dialogService != null)
                        {
                            var result = await dialogService.ShowConfigureProfileDialogAsync(this, configVm);
                            // Every branch of this handler sets an output, so the view model
                            // awaiting the interaction always gets a result; false is returned
                            // when no configure dialog could be shown.
                            interaction.SetOutput(result);
                        }
                        else
                        {
                            logger?.LogError("IDialogService not found via App.Services.");
                            interaction.SetOutput(false);
                        }
                    }
                    else
                    {
                        interaction.SetOutput(false);
                    }
                }).DisposeWith(disposables);

                vm.ShowRefreshDialogInteraction.RegisterHandler(async interaction =>
                {
                    var refreshVm = interaction.Input;
                    if (refreshVm != null)
                    {
                        // CenterOwner places the child over this window, and it reuses this
                        // window's icon.
                        var view = new RefreshProfilesDialog
                        {
                            DataContext = refreshVm,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Icon = Icon,
                            ShowInTaskbar = false
                        };
                        // Awaiting here holds the interaction open until the refresh dialog
                        // closes, so the view model resumes only after that.
                        await view.ShowDialog(this);
                        interaction.SetOutput(Unit.Default);
                    }
                    else { interaction.SetOutput(Unit.Default); }
                }).DisposeWith(disposables);
            }
        });
    }

    private void ProfileBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Border border && border.DataContext is SelectableProfileViewModel selectableVm)
        {
            // If the click originated from the link button, ignore toggle selection
            if (e.Source is Control source)
            {
                // Walks from the pressed element up through its visual ancestors; a button bound
                // to this card's own OpenUrlCommand marks the press as a link click.
                bool isFromLink = source.GetSelfAndVisualAncestors().Any(control =>
                    control is Button b && b.Command == selectableVm.OpenUrlCommand);
                if (isFromLink)
                    return;
            }

            // The card is the toggle (its check box only shows the state), so the press flips
            // IsSelected first: the selection handler reads the new state.
            selectableVm.IsSelected = !selectableVm.IsSelected;
            // A ReactiveCommand's Execute returns a cold observable, so the Subscribe call is what
            // actually runs the command.
            selectableVm.ToggleSelectionCommand.Execute().Subscribe();
        }
    }
}
