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
        
        // The subscription is disposed on deactivation, so each activation adds exactly one
        // handler and none outlive it.
        this.WhenActivated(disposables =>
        {
            // Obsługa otwierania okna dialogowego do wyboru folderu
            if (ViewModel != null)
            {
                // ViewModel is checked only when the window activates; if it is null then, Browse
                // does nothing until the next activation.
                ViewModel.BrowseInstallPathCommand.Subscribe(async _ =>
                {
                    // Przekazujemy bieżący ModInstallPath, aby folder startowy w oknie był ustawiony poprawnie
                    var selectedPath = await BrowseForInstallPathAsync(ViewModel.ModInstallPath);
                    // A null or empty result keeps the current path.
                    if (!string.IsNullOrEmpty(selectedPath))
                    {
                        ViewModel.ModInstallPath = selectedPath;
                    }
                }).DisposeWith(disposables);
            }
        });
    }
}
