using Microsoft.Extensions.Logging;

namespace FCModHub.Services
{
    /// <summary>
    /// The library is the per-game folder Mods\&lt;FmmKey&gt; beside the FMM executable, for example
    /// "FIFA Mod Manager\Mods\FC27". The folder need not exist yet: apply creates it and clear treats
    /// a missing one as empty. A path without a folder part can't be resolved and throws.
    /// </summary>
    public class FmmModLibraryService : IFmmModLibraryService
    {
        private readonly ILogger<FmmModLibraryService> _logger;
        private readonly GameDefinition _game;

        public FmmModLibraryService(ILogger<FmmModLibraryService> logger, GameDefinition? game = null)
        {
            _game = game ?? GameRegistry.Default;
            _logger = logger;
        }

        public Task<string> ResolveAsync(string fmmExecutablePath, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? fmmBaseDir = string.IsNullOrWhiteSpace(fmmExecutablePath)
                ? null
                : Path.GetDirectoryName(Path.GetFullPath(fmmExecutablePath));
            if (string.IsNullOrEmpty(fmmBaseDir))
                throw new InvalidOperationException($"Could not find the FMM mod library from '{fmmExecutablePath}'.");

            string library = Path.Combine(fmmBaseDir, "Mods", _game.FmmKey);
            _logger.LogDebug("FMM mod library for {GameKey}: {Library}", _game.FmmKey, library);
            return Task.FromResult(library);
        }
    }
}
