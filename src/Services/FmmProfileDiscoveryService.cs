using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services;

/// <summary>
/// Reads "FIFA Mod Manager.json" beside the FMM executable, as FmmService does, and lists the
/// profiles under Profiles[FmmKey] whose Name is not blank, in file order, with
/// LastUsedProfileName[FmmKey]. A game without profiles is Ok with an empty list. Only Ok results
/// are cached, keyed by the executable path as given.
/// </summary>
public class FmmProfileDiscoveryService : IFmmProfileDiscoveryService
{
    private readonly ILogger<FmmProfileDiscoveryService> _logger;
    private readonly GameDefinition _game;
    private readonly ConcurrentDictionary<string, FmmProfileDiscoveryResult> _cache = new(StringComparer.Ordinal);

    public FmmProfileDiscoveryService(ILogger<FmmProfileDiscoveryService> logger, GameDefinition? game = null)
    {
        _game = game ?? GameRegistry.Default;
        _logger = logger;
    }

    public async Task<FmmProfileDiscoveryResult> DiscoverProfilesAsync(
        string fmmExecutablePath,
        CancellationToken cancellationToken = default,
        bool useCache = false)
    {
        if (useCache && _cache.TryGetValue(fmmExecutablePath, out var cached))
            return cached;

        var result = await ReadProfilesAsync(fmmExecutablePath, cancellationToken);
        if (result.IsOk)
            _cache[fmmExecutablePath] = result;
        else
            _logger.LogWarning("FMM profile discovery failed ({Status}): {Error}", result.Status, result.ErrorMessage);
        return result;
    }

    private async Task<FmmProfileDiscoveryResult> ReadProfilesAsync(string fmmExecutablePath, CancellationToken cancellationToken)
    {
        string? fmmBaseDir = Path.GetDirectoryName(fmmExecutablePath);
        if (string.IsNullOrEmpty(fmmBaseDir) || !File.Exists(fmmExecutablePath))
            return Failed(FmmProfileDiscoveryStatus.ExecutableNotFound, "FIFA Mod Manager executable not found.");

        string fmmJsonPath = Path.Combine(fmmBaseDir, "FIFA Mod Manager.json");
        if (!File.Exists(fmmJsonPath))
            return Failed(FmmProfileDiscoveryStatus.JsonNotFound, "FIFA Mod Manager.json not found. Please start FMM once to create it.");

        try
        {
            var fmmData = JsonNode.Parse(await File.ReadAllTextAsync(fmmJsonPath, cancellationToken));
            var names = new List<string>();
            foreach (var profile in fmmData?["Profiles"]?[_game.FmmKey]?.AsArray() ?? [])
            {
                string? name = profile?["Name"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(name))
                    names.Add(name);
            }
            string lastUsed = fmmData?["LastUsedProfileName"]?[_game.FmmKey]?.GetValue<string>() ?? string.Empty;
            return new FmmProfileDiscoveryResult(FmmProfileDiscoveryStatus.Ok, names, lastUsed, _game.FmmKey, string.Empty);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // InvalidOperationException is a node of the wrong kind, such as a Name that isn't a string.
            _logger.LogError(ex, "Could not read FMM profiles from '{JsonPath}'", fmmJsonPath);
            return Failed(FmmProfileDiscoveryStatus.JsonUnreadable, $"Could not read FIFA Mod Manager.json: {ex.Message}");
        }
    }

    private FmmProfileDiscoveryResult Failed(FmmProfileDiscoveryStatus status, string message) =>
        new(status, [], string.Empty, _game.FmmKey, message);
}
