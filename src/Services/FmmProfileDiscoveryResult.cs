/*
 * Bundles a profile discovery outcome; IsOk is true only when Status is Ok.
 */
namespace FCModHub.Services;

public sealed record FmmProfileDiscoveryResult(
    FmmProfileDiscoveryStatus Status,
    IReadOnlyList<string> ProfileNames,
    string LastUsedProfileName,
    string GameKey,
    string ErrorMessage)
{
    public bool IsOk => Status == FmmProfileDiscoveryStatus.Ok;
}
