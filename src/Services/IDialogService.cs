using Avalonia.Controls;
using FCModHub.ViewModels;

namespace FCModHub.Services
{
    public interface IDialogService
    {
        /// <summary>
        /// True when the first button was chosen. An empty cancel text leaves only the first
        /// button, so the dialog serves as a message box.
        /// </summary>
        Task<bool> ShowConfirmationDialogAsync(string title, string message, string confirmText, string cancelText);

        /// <summary>
        /// True when the profile was configured and saved.
        /// </summary>
        Task<bool> ShowConfigureProfileDialogAsync(Window owner, ConfigureProfileViewModel viewModel);
    }
}
