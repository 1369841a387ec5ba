/*
 * Holds a score, an older-comparable-version flag and evidence text; None is all zero or empty.
 */
namespace FCModHub.Services;

internal readonly record struct VersionSignalComparison(double Score, bool IsOlderComparableVersion, string Evidence)
{
    public static VersionSignalComparison None { get; } = new VersionSignalComparison(0d, false, string.Empty);
}
