/*
 * Pairs a cached index body with its optional ETag, and defines an IOException subtype for cache
 * failures.
 */
namespace FCModHub.Services.Gameplay;

public sealed record GameplayCachedIndex(byte[] Body, string? ETag);

public sealed class GameplayCacheException : IOException
{
    public GameplayCacheException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
