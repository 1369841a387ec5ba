using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using FCModHub.ViewModels;
using FCModHub.Views;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services
{
    public class DialogService : IDialogService
    {
        private readonly ILogger<DialogService> _logger;

        public DialogService(ILogger<DialogService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Shown modally over the active window, or the main window when none is active. Without
        /// any window to own it nothing is shown and false is returned.
        /// </summary>
        public async Task<bool> ShowConfirmationDialogAsync(string title, string message, string confirmText, string cancelText)
        {
            var owner = GetOwnerWindow();
            if (owner is null)
            {
                _logger.LogWarning("No window to show the dialog '{Title}' over", title);
                return false;
            }

            var dialog = new ConfirmDialogView();
            dialog.DataContext = new ConfirmDialogViewModel(result => dialog.Close(result))
            {
                Title = title,
                Message = message,
                ConfirmButtonText = confirmText,
                CancelButtonText = cancelText
            };

            return await dialog.ShowDialog<bool>(owner);
        }

        /// <summary>
        /// The dialog closes itself through the view model's CloseDialogInteraction; closing the
        /// window directly counts as not configured.
        /// </summary>
        public async Task<bool> ShowConfigureProfileDialogAsync(Window owner, ConfigureProfileViewModel viewModel)
        {
            var dialog = new ConfigureProfileDialog { ViewModel = viewModel };
            return await dialog.ShowDialog<bool>(owner);
        }

        private static Window? GetOwnerWindow()
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            {
                return null;
            }

            return desktop.Windows.FirstOrDefault(window => window.IsActive) ?? desktop.MainWindow;
        }
    }
}
