/*
 * Failure categories an online call can report, covering local configuration, cancellation and
 * timeout, server refusals, bad responses, network and storage faults.
 */
namespace FCModHub.Services.Online;

public enum OnlineErrorCode
{
    Disabled,
    Cancelled,
    Timeout,
    NotConfigured,
    EndpointChanged,
    InvalidRequest,
    Unauthorized,
    NotFound,
    Conflict,
    Expired,
    Revoked,
    RateLimited,
    SharingUnavailable,
    PayloadTooLarge,
    InvalidResponse,
    NetworkError,
    StorageError,
}
