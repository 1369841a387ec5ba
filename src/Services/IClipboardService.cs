namespace FCModHub.Services
{
    public interface IClipboardService
    {
        /// <summary>
        /// False until a window with a clipboard is open.
        /// </summary>
        bool IsAvailable { get; }
        Task<string?> GetTextAsync();
        Task SetTextAsync(string text);
    }
}
