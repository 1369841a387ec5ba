/*
 * Connects a settings view model to Avalonia dialogs by answering its interactions. On each
 * activation it registers handlers for four things: closing the window with a result, showing a
 * file picker that starts near the current mod manager path, showing a folder picker, and running
 * the browse command to choose a game folder. Each handler is tied to the activation's
 * disposables, so all of them are removed on deactivation. The window refuses to close while
 * settings are being saved.
 */
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using FCModHub.Models;
using FCModHub.Services;
using FCModHub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Reactive;

namespace FCModHub.Views;

public partial class SettingsDialog : ReactiveWindow<SettingsViewModel>
{
    public SettingsDialog()
    {
        InitializeComponent();

        this.WhenActivated(disposables =>
        {
            // The handlers below all need a view model, so if none is set at activation nothing is
            // registered.
            if (ViewModel == null)
            {
                return;
            }
            
            this.ViewModel.CloseDialogInteraction.RegisterHandler(interaction =>
            {
                // The interaction's input becomes the window's dialog result, so a caller awaiting
                // ShowDialog receives that value.
                this.Close(interaction.Input);
                interaction.SetOutput(System.Reactive.Unit.Default);
            }).DisposeWith(disposables);

            this.ViewModel.ShowOpenFileDialogInteraction.RegisterHandler(async interaction =>
            {
                var filePickerOptions = interaction.Input;
                if (!string.IsNullOrEmpty(ViewModel.FifaModManagerPath))
                {
                    // Path.GetDirectoryName strips the file name, so a path like a\b.exe gives a
                    // as the start folder.
                    var directory = Path.GetDirectoryName(ViewModel.FifaModManagerPath);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        var folder = await StorageProvider.TryGetFolderFromPathAsync(directory);
                        if (folder != null)
                        {
                            filePickerOptions.SuggestedStartLocation = folder;
                        }
                    }
                    else
                    {
                        // This branch runs when no directory part is found, as for a bare file
                        // name; it looks up the file itself and starts at its parent folder.
                        var file = await StorageProvider.TryGetFileFromPathAsync(ViewModel.FifaModManagerPath);
                        if (file != null)
                        {
                            var parentFolder = await file.GetParentAsync();
                            if (parentFolder != null)
                            {
                                filePickerOptions.SuggestedStartLocation = parentFolder;
                            }
                        }
                    }
                }
                var selectedFiles = await StorageProvider.OpenFilePickerAsync(filePickerOptions);
                // Only the first picked file is returned, and a cancelled picker yields null.
                interaction.SetOutput(selectedFiles?.FirstOrDefault());
            }).DisposeWith(disposables);

            ViewModel.ShowOpenFolderDialogInteraction.RegisterHandler(async interaction =>
            {
                var openOptions = interaction.Input;
                var selectedFolders = await StorageProvider.OpenFolderPickerAsync(openOptions);
                interaction.SetOutput(selectedFolders?.FirstOrDefault());
            }).DisposeWith(disposables);

            // The subscription is disposed on deactivation, so each activation adds exactly one
            // handler and none outlive it.
            // Obsługa otwierania okna dialogowego do wyboru folderu
            if (ViewModel != null)
            {
                // Each time the browse command emits, a folder picker opens starting at the
                // current game folder.
                ViewModel.BrowseInstallPathCommand.Subscribe(async _ =>
                {
                    // Przekazujemy bieżący FcGameFolderPath, aby folder startowy w oknie był ustawiony poprawnie
                    var selectedPath = await BrowseForInstallPathAsync(ViewModel.FcGameFolderPath);
                    if (!string.IsNullOrEmpty(selectedPath))
                    {
                        // Only a non-empty selection replaces the path, so cancelling keeps the
                        // old value.
                        ViewModel.FcGameFolderPath = selectedPath;
                    }
                }).DisposeWith(disposables);
            }
        });
    }

    /// <summary>
    /// Opens at the current game folder when that folder can be found. Null when the picker is
    /// cancelled.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> BrowseForInstallPathAsync(string currentPath)
    {
        var options = new FolderPickerOpenOptions { Title = "Select Game Folder", AllowMultiple = false };
        if (!string.IsNullOrEmpty(currentPath))
        {
            // If the folder cannot be resolved, no start location is suggested and the picker
            // opens at its default place.
            options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(currentPath);
        }

        var folder = (await StorageProvider.OpenFolderPickerAsync(options)).FirstOrDefault();
        // The local filesystem path is preferred; the storage item's URI string is used when it
        // has no local path.
        return folder == null ? null : folder.TryGetLocalPath() ?? folder.Path.ToString();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (ViewModel?.IsSavingSettings == true)
        {
            // Cancelling the close keeps the window, and its view model, alive until the save in
            // progress finishes.
            e.Cancel = true;
        }
        base.OnClosing(e);
    }
}
