/*
 * Sends one JSON request to the sharing service and turns every outcome into an OnlineResult
 * instead of throwing. SendAsync first checks the experimental gate and its generation, the
 * request address against the current setting, and the upload size. It then makes at most two
 * attempts through one lazily created HttpClient, all under a single linked timeout. Responses
 * pass through a size-bounded reader and are then either mapped to errors by remote code or
 * status, or deserialized through SharingContract. Dispose shares a lock with client creation.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using FCModHub.Models.Online;

namespace FCModHub.Services.Online;

/// <summary>
/// Bounded, credentialless transport for the shared online service. Redirects and
/// credentials are disabled; requests require the runtime gate and exact address.
/// </summary>
public sealed class OnlineTransport : IOnlineTransport, IDisposable
{
    /// <summary>
    /// 128 KiB (131072 bytes) is the most ReadBoundedAsync will buffer from one response.
    /// </summary>
    public const int MaxResponseBytes = 128 * 1024;
    private readonly IExperimentalFeatureGate _gate;
    private readonly ISettingsService _settings;
    private readonly Func<HttpMessageHandler> _handlerFactory;
    private readonly TimeSpan _timeout;
    private readonly object _clientSync = new();
    private HttpClient? _client;
    private bool _disposed;

    /// <summary>
    /// The public constructor uses the handler from CreateHandler and a 10-second budget for each
    /// SendAsync call.
    /// </summary>
    public OnlineTransport(IExperimentalFeatureGate gate, ISettingsService settings)
        : this(gate, settings, CreateHandler, TimeSpan.FromSeconds(10))
    {
    }

    internal OnlineTransport(
        IExperimentalFeatureGate gate,
        ISettingsService settings,
        Func<HttpMessageHandler> handlerFactory,
        TimeSpan? timeout = null)
    {
        _gate = gate;
        _settings = settings;
        _handlerFactory = handlerFactory;
        _timeout = timeout ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// With redirects off, 3xx responses reach ResponseError instead of being followed, and the
    /// handler attaches no cookies or credentials.
    /// </summary>
    internal static HttpClientHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false,
        Credentials = null,
        DefaultProxyCredentials = null
    };

    public async Task<OnlineResult<T>> SendAsync<T>(OnlineRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!_gate.IsEnabled)
            return OnlineResult<T>.Failure(OnlineErrors.Disabled);

        // The generation and disabled token are captured and then the gate is checked again, so a
        // disable that lands between the first check and the capture is not missed. Every later
        // check compares against this captured generation.
        var generation = _gate.Generation;
        var disabled = _gate.DisabledToken;
        if (!_gate.IsEnabled || generation != _gate.Generation)
            return OnlineResult<T>.Failure(OnlineErrors.Disabled);

        if (cancellationToken.IsCancellationRequested)
            return OnlineResult<T>.Failure(OnlineErrors.Cancelled);

        var addressError = CheckAddress(request);
        if (addressError is not null)
            return OnlineResult<T>.Failure(addressError);

        // A null body compares as false and passes. Only a present body larger than
        // SharingContract.MaxUploadBytes is rejected, before any network work.
        if (request.JsonBody?.Length > SharingContract.MaxUploadBytes)
            return OnlineResult<T>.Failure(OnlineErrorCode.PayloadTooLarge, "The upload exceeds the 64 KiB limit.");

        var body = request.JsonBody?.ToArray();
        // One timeout covers the whole call, including both attempts and the retry delays. The
        // linked token also trips when the caller cancels or when the gate's disabled token fires.
        using var timeout = new CancellationTokenSource(_timeout);
        using var linked = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken, disabled, timeout.Token);
        var token = linked.Token;
        try
        {
            // RetryTransient allows exactly one retry; without it, only a single attempt is made.
            var attempts = request.RetryTransient ? 2 : 1;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                token.ThrowIfCancellationRequested();
                if (!_gate.IsEnabled || generation != _gate.Generation)
                    return OnlineResult<T>.Failure(OnlineErrors.Disabled);
                // The address is checked again on each attempt because Resolve reads the settings
                // afresh, so an address change during the retry delay stops the retry.
                addressError = CheckAddress(request);
                if (addressError is not null)
                    return OnlineResult<T>.Failure(addressError);
                try
                {
                    using var message = new HttpRequestMessage(request.Method, new Uri(request.BaseUri, request.Path));
                    message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    if (request.BearerToken is not null)
                        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.BearerToken);
                    if (body is not null)
                    {
                        message.Content = new ByteArrayContent(body);
                        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    }

                    // ResponseHeadersRead leaves the body unread, so ReadBoundedAsync rather than
                    // HttpClient decides how much is buffered.
                    using var response = await Client().SendAsync(
                        message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                    // Before the last attempt only, a 408, 502, 503 or 504 waits 150 ms and
                    // retries, disposing this response. On the last attempt the same status falls
                    // through to ResponseError.
                    if (attempt + 1 < attempts && IsTransient(response.StatusCode))
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(150), token).ConfigureAwait(false);
                        continue;
                    }

                    var bytes = await ReadBoundedAsync(response, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // The gate is checked again after the body read, which may have taken a while,
                    // so a disable during the read still wins over the response.
                    if (!_gate.IsEnabled || generation != _gate.Generation)
                        return OnlineResult<T>.Failure(OnlineErrors.Disabled);
                    if (!response.IsSuccessStatusCode)
                        return OnlineResult<T>.Failure(ResponseError(response.StatusCode, bytes));
                    // A DELETE answered with 204 and an empty body is the one success that needs
                    // no JSON. It applies only when the caller asked for bool.
                    if (request.Method == HttpMethod.Delete &&
                        response.StatusCode == HttpStatusCode.NoContent &&
                        typeof(T) == typeof(bool) && bytes.Length == 0)
                    {
                        return OnlineResult<T>.Success((T)(object)true);
                    }
                    // MediaType excludes parameters, so "application/json; charset=utf-8" passes,
                    // while any other type or a missing header is rejected.
                    if (response.Content.Headers.ContentType?.MediaType != "application/json")
                        return OnlineResult<T>.Failure(OnlineErrorCode.InvalidResponse,
                            "The service returned an unexpected response format.");
                    var value = SharingContract.Deserialize<T>(bytes);
                    token.ThrowIfCancellationRequested();
                    if (!_gate.IsEnabled || generation != _gate.Generation)
                        return OnlineResult<T>.Failure(OnlineErrors.Disabled);
                    return OnlineResult<T>.Success(value);
                }
                catch (HttpRequestException) when (attempt + 1 < attempts)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(150), token).ConfigureAwait(false);
                }
            }
            return OnlineResult<T>.Failure(OnlineErrorCode.NetworkError,
                "The sharing service could not be reached. Check your internet connection and try again.");
        }
        catch (OperationCanceledException)
        {
            // The gate is checked first so that a disable reports Disabled even though it surfaced
            // as cancellation. After that, the caller's own token decides Cancelled, and any other
            // cancellation, such as the internal timeout, is reported as Timeout.
            if (!_gate.IsEnabled || generation != _gate.Generation)
                return OnlineResult<T>.Failure(OnlineErrors.Disabled);
            return OnlineResult<T>.Failure(cancellationToken.IsCancellationRequested
                ? OnlineErrors.Cancelled
                : OnlineErrors.Timeout);
        }
        catch (ResponseTooLargeException)
        {
            return OnlineResult<T>.Failure(OnlineErrorCode.InvalidResponse,
                "The service response exceeded the safe size limit.");
        }
        catch (Exception error) when (error is JsonException or FormatException or NotSupportedException)
        {
            return OnlineResult<T>.Failure(OnlineErrorCode.InvalidResponse,
                "The service response was malformed or used an unsupported contract.");
        }
        catch (Exception error) when (error is HttpRequestException or IOException or ObjectDisposedException)
        {
            // ObjectDisposedException covers a call made after Dispose, which Client throws under
            // its lock.
            return OnlineResult<T>.Failure(OnlineErrorCode.NetworkError,
                "The sharing service could not be reached. Check your internet connection and try again.");
        }
    }

    private OnlineError? CheckAddress(OnlineRequest request)
    {
        // The request's base URI must pass the same rules as the setting, and its normalized form
        // must equal the currently resolved address. Otherwise the share is treated as belonging
        // to a different endpoint.
        var parsed = OnlineServiceAddress.Parse(request.BaseUri.AbsoluteUri);
        if (!parsed.IsSuccess)
            return parsed.Error;
        var resolved = OnlineServiceAddress.Resolve(_settings);
        if (!resolved.IsSuccess)
            return resolved.Error;
        if (parsed.Value != resolved.Value)
            return OnlineErrors.ChangedEndpoint;
        if (!request.Path.StartsWith("v1/", StringComparison.Ordinal) ||
            request.Path.Contains("..", StringComparison.Ordinal) ||
            request.Path.Contains('?') || request.Path.Contains('#') ||
            request.Path.Contains('\\') ||
            !Uri.TryCreate(request.BaseUri, request.Path, out var resolvedPath) ||
            OnlineServiceAddress.Origin(resolvedPath) !=
                OnlineServiceAddress.Origin(request.BaseUri))
        {
            return new OnlineError(OnlineErrorCode.InvalidRequest, "The service route is invalid.");
        }
        // A bearer token is allowed only on DELETE, so it is never sent with uploads or fetches.
        if (request.BearerToken is not null && request.Method != HttpMethod.Delete)
            return new OnlineError(OnlineErrorCode.InvalidRequest,
                "Revocation credentials are only sent when stopping sharing.");
        return null;
    }

    private HttpClient Client()
    {
        lock (_clientSync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The client has no timeout of its own because the per-call linked token enforces the
            // budget. Passing disposeHandler true ties the handler's lifetime to the client.
            return _client ??= new HttpClient(_handlerFactory(), disposeHandler: true)
            { Timeout = Timeout.InfiniteTimeSpan };
        }
    }

    private static bool IsTransient(HttpStatusCode status) =>
        status == HttpStatusCode.RequestTimeout ||
        status is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable
                                              or HttpStatusCode.GatewayTimeout;

    private sealed class ResponseTooLargeException : Exception;

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response,
        CancellationToken token)
    {
        // A declared Content-Length above the limit is rejected before any reading. A missing
        // length compares as false, leaving the streamed check below to apply.
        if (response.Content.Headers.ContentLength > MaxResponseBytes)
            throw new ResponseTooLargeException();
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            // Each read asks for no more than one byte past the limit. With 131072 bytes buffered,
            // the next read requests min(8192, 1) = 1 byte, and any byte that arrives proves the
            // response is too large.
            var read = await stream.ReadAsync(
                buffer.AsMemory(0, Math.Min(buffer.Length, MaxResponseBytes + 1 - (int)bytes.Length)),
                token).ConfigureAwait(false);
            if (read == 0)
                break;
            bytes.Write(buffer, 0, read);
            if (bytes.Length > MaxResponseBytes)
                throw new ResponseTooLargeException();
        }
        return bytes.ToArray();
    }

    private static OnlineError ResponseError(HttpStatusCode status, byte[] bytes)
    {
        string? remoteCode = null;
        try
        {
            // The body is tried as a SharingErrorResponse. A body that does not parse leaves
            // remoteCode null, and the status mapping below is used instead.
            remoteCode = SharingContract.Deserialize<SharingErrorResponse>(bytes).Error.Code;
        }
        catch (Exception error) when (error is JsonException or FormatException or NotSupportedException)
        {
        }

        // Known remote codes take precedence over the status, so a 503 carrying "sharing_disabled"
        // or a 404 carrying "expired" is reported by its code.
        if (remoteCode == "sharing_disabled")
            return new OnlineError(OnlineErrorCode.SharingUnavailable,
                "Sharing is temporarily unavailable. Try again later.");
        if (remoteCode == "expired")
            return new OnlineError(OnlineErrorCode.Expired, "This shared code has expired.");
        if (remoteCode == "revoked")
            return new OnlineError(OnlineErrorCode.Revoked, "The owner has stopped sharing this code.");

        // 3xx responses land here because redirects are disabled. Any status not listed, including
        // other 5xx codes, becomes NetworkError.
        return status switch
        {
            HttpStatusCode.BadRequest => new OnlineError(OnlineErrorCode.InvalidRequest,
                "The service could not accept this sharing request."),
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new OnlineError(
                OnlineErrorCode.Unauthorized, "The stored revocation credentials were not accepted."),
            HttpStatusCode.NotFound => new OnlineError(OnlineErrorCode.NotFound,
                "This code is unavailable. Check the code; it may have expired or been revoked."),
            HttpStatusCode.Conflict => new OnlineError(OnlineErrorCode.Conflict,
                "This upload operation conflicts with an earlier request. Its original snapshot has been retained."),
            HttpStatusCode.Gone => new OnlineError(OnlineErrorCode.Expired,
                "This code is no longer available."),
            HttpStatusCode.RequestEntityTooLarge => new OnlineError(OnlineErrorCode.PayloadTooLarge,
                "The upload exceeds the 64 KiB limit."),
            HttpStatusCode.TooManyRequests => new OnlineError(OnlineErrorCode.RateLimited,
                "Too many presets have been shared recently. Try again later."),
            HttpStatusCode.ServiceUnavailable => new OnlineError(OnlineErrorCode.SharingUnavailable,
                "The sharing service is temporarily unavailable. Try again later."),
            >= HttpStatusCode.Ambiguous and <= (HttpStatusCode)399 => new OnlineError(
                OnlineErrorCode.InvalidResponse,
                "The service attempted a redirect. No redirect or credentials were forwarded."),
            _ => new OnlineError(OnlineErrorCode.NetworkError,
                "The sharing service could not complete the request. Try again.")
        };
    }

    public void Dispose()
    {
        // Because this takes the same lock as Client, no new client can be created once _disposed
        // is set.
        lock (_clientSync)
        {
            _disposed = true;
            _client?.Dispose();
        }
    }
}
