using FCModHub.Models;

namespace FCModHub.Services
{
    public interface ISettingsService
    {
        AppSettings Settings { get; }
        Task LoadSettingsAsync();
        Task SaveSettingsAsync();
        /// <summary>
        /// Unlike SaveSettingsAsync, tells whether the save succeeded.
        /// </summary>
        Task<bool> TrySaveSettingsAsync();
    }
}
