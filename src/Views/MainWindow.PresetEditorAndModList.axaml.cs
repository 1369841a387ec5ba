/*
 * Handles main-window actions: editing a preset in a modal dialog and applying the saved result,
 * opening a mod on double-tap or explaining why it can't be opened, toggling the details panel on
 * right-click, and cleanup when the window closes. The preset editor takes a fresh
 * EditPresetViewModel from App.Services and loads it from the processed mod options if given,
 * otherwise from the preset. It returns the dialog's preset, or null on cancel, to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using FCModHub.Models;
using FCModHub.ViewModels;
using FCModHub.Services;
using FCModHub.Services.Gameplay;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace FCModHub.Views;

public partial class MainWindow : Window
{
    private async Task<Preset?> ShowPresetEditorAsync(
        MainWindowViewModel vm,
        Preset preset,
        string originalPresetName,
        IReadOnlyList<ModOptionViewModel>? processedMods,
        string cancelStatus,
        GameplayRecipeEditorContext? gameplayRecipeContext = null)
    {
        var services = App.Services;
        // With no service provider the dialog is never shown and null is returned, with no status
        // text set.
        if (services == null) return null;

        var editVm = services.GetRequiredService<EditPresetViewModel>();
        var activeProfiles = vm.ActiveProfiles.ToList();
        editVm.SetAvailableProfiles(activeProfiles);
        // Profiles are read back from the editor after SetAvailableProfiles, so the default is the
        // first profile the editor kept; with no profiles it is null.
        var availProfiles = editVm.AvailableProfiles.ToList();
        var defaultProfile = availProfiles.FirstOrDefault();
        editVm.SetGameplayRecipeContext(gameplayRecipeContext);
        // When processedMods is supplied it is loaded in place of the plain preset load.
        if (processedMods != null)
            editVm.LoadPresetWithProcessedMods(preset, processedMods, availProfiles, defaultProfile);
        else
            editVm.LoadPreset(preset, availProfiles, defaultProfile);

        var dialog = new EditPresetDialog
        {
            DataContext = editVm,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = Icon,
            CanResize = true,
            ShowInTaskbar = false
        };

        var result = await dialog.ShowDialog<Preset?>(this);

        if (result != null)
        {
            // Applying runs on the UI thread, and this method waits for it to finish before
            // returning.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // The current folder visibility set is reapplied only when originalPresetName is
                // empty, and always before the preset is applied.
                if (!string.IsNullOrWhiteSpace(vm.CurrentFolderVisibilitySet) && 
                    string.IsNullOrEmpty(originalPresetName))
                {
                    vm.ApplyFolderVisibilitySet(vm.CurrentFolderVisibilitySet);
                }
                
                // The preset is applied by the name the dialog returned, not by
                // originalPresetName.
                await vm.ApplyPresetAsync(result.Name);
                vm.StatusText = $"Preset '{result.Name}' applied.";
            });
        }
        else
        {
            vm.StatusText = cancelStatus;
        }

        return result;
    }

    private void ModListBox_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        var vm = DataContext as MainWindowViewModel;
        if (vm != null && vm.SelectedMod != null)
        {
            // A mod is opened only when its status is Copied and it has a source path; every other
            // case shows the reason instead.
            if (vm.SelectedMod.Mod.Status == ModStatus.Copied && !string.IsNullOrEmpty(vm.SelectedMod.Mod.SourcePath))
            {
                vm.OpenSelectedModCommand.Execute().Subscribe();
            }
            else
            {
                // The default arm covers a Copied mod with no source path as well as any status
                // not listed.
                var reason = vm.SelectedMod.Mod.Status switch
                {
                    ModStatus.NotFound => "not found",
                    ModStatus.Error => "has errors",
                    ModStatus.Unknown => "status unknown",
                    _ => "not copied or path missing"
                };
                vm.StatusText = $"Cannot open '{vm.SelectedMod.Name}': {reason}.";
                var services = App.Services;
                if (services != null)
                {
                    var dialogService = services.GetRequiredService<IDialogService>();
                    // The dialog task is not awaited, so the handler returns while the dialog is
                    // still open.
                    dialogService.ShowConfirmationDialogAsync(
                        "Cannot Open Mod",
                        $"The mod '{vm.SelectedMod.Name}' cannot be opened because it is {reason}.",
                        "OK",
                        "");
                }
            }
        }
    }

    private void ModItem_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only right-button presses are acted on; other presses are left unhandled.
        if (e.GetCurrentPoint(sender as Avalonia.Controls.Control).Properties.IsRightButtonPressed)
        {
            var vm = DataContext as MainWindowViewModel;
            if (vm != null)
            {
                // Selection changes only when the sender is a Border bound to a
                // ModOptionViewModel; otherwise the panel toggles for the current selection.
                if (sender is Avalonia.Controls.Border border && border.DataContext is ModOptionViewModel modVm)
                {
                    vm.SelectedMod = modVm;
                }

                if (vm.IsDetailsPanelVisible)
                {
                    vm.IsDetailsPanelVisible = false;
                }
                else
                {
                    // Showing the panel also expands it, while hiding it leaves the expanded flag
                    // as it is.
                    vm.IsDetailsPanelVisible = true;
                    vm.IsDetailsPanelExpanded = true;
                }
            }
            // Any right press is marked handled, even when there is no view model.
            e.Handled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The view model is disposed only if it implements IDisposable, and the DataContextChanged
        // handler is removed before the base close runs.
        if (DataContext is IDisposable disposableVm)
        {
            disposableVm.Dispose();
        }
        DataContextChanged -= MainWindow_DataContextChanged;
        base.OnClosed(e);
    }
}
