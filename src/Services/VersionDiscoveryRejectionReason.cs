/*
 * Reasons source discovery can reject a candidate folder as a newer version; None means no
 * rejection.
 */
namespace FCModHub.Services;

internal enum VersionDiscoveryRejectionReason
{
    None,
    NoFingerprint,
    NoModContent,
    OlderVersion,
    NoNewerEvidence,
    LineageContentVeto,
    BelowRelationshipThreshold,
    BelowFreshnessThreshold,
    HistoricalPathWithoutNewerEvidence,
    MarkerBelongsToAnotherProfile,
}
