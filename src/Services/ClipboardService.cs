using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;

namespace FCModHub.Services
{
    /// <summary>
    /// Reads and writes text through the clipboard of the application's active window.
    /// </summary>
    public class ClipboardService : IClipboardService
    {
        private static IClipboard? Clipboard
        {
            get
            {
                if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                    return null;
                var window = desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;
                return window?.Clipboard;
            }
        }

        public bool IsAvailable => Clipboard != null;

        public Task<string?> GetTextAsync() =>
            Clipboard?.TryGetTextAsync() ?? throw new InvalidOperationException("Clipboard is not available.");

        public Task SetTextAsync(string text) =>
            Clipboard?.SetTextAsync(text) ?? throw new InvalidOperationException("Clipboard is not available.");
    }
}
