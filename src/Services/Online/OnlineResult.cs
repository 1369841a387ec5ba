/*
 * Carries the outcome of a sharing-service operation as either a value or an OnlineError, and
 * supplies the fixed error cases the transport reuses. Success sets IsSuccess and Value, while
 * both Failure overloads leave IsSuccess false and Value at its default, so callers must check
 * IsSuccess before reading Value.
 */
namespace FCModHub.Services.Online;

public sealed record OnlineResult<T>
{
    public bool IsSuccess { get; private init; }
    public T? Value { get; private init; }
    public OnlineError? Error { get; private init; }

    public static OnlineResult<T> Success(T value) => new() { IsSuccess = true, Value = value };
    public static OnlineResult<T> Failure(OnlineErrorCode code, string message) =>
        new() { Error = new OnlineError(code, message) };
    public static OnlineResult<T> Failure(OnlineError error) => new() { Error = error };
}

internal static class OnlineErrors
{
    /// <summary>
    /// Each property is expression-bodied, so every read builds a new OnlineError rather than
    /// handing out one shared instance.
    /// </summary>
    public static OnlineError Disabled =>
        new(OnlineErrorCode.Disabled, "Preset sharing is turned off. Turn it on in Settings › Beta to continue.");
    public static OnlineError Cancelled =>
        new(OnlineErrorCode.Cancelled, "The operation was cancelled.");
    public static OnlineError Timeout =>
        new(OnlineErrorCode.Timeout, "The sharing service did not respond in time. Try again.");
    public static OnlineError Storage =>
        new(OnlineErrorCode.StorageError,
            "The protected shared-code history could not be read or saved. No unprotected copy was made. Check that this Windows account can access the app's settings folder, then retry.");

    public static OnlineError ChangedEndpoint =>
        new(OnlineErrorCode.EndpointChanged,
            "This share belongs to a different service address. Restore its original address before retrying or stopping sharing.");
}
