/*
 * Lifecycle states of a share operation: pending, shared, revoked or expired.
 */
namespace FCModHub.Services.Online;

public enum ShareOperationState
{
    Pending,
    Shared,
    Revoked,
    Expired,
}
