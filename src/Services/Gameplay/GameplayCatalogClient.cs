/*
 * Fetches gameplay catalog data over HTTP, meaning the index and content-addressed releases, and
 * validates it at every step. The public getters build a fixed route and pass it to SendAsync.
 * SendAsync checks the feature gate, resolves and rechecks the service address, sends up to two
 * GET requests and returns either the size-capped body with its ETag or a not-modified marker. A
 * gate generation number is captured at the start and compared again after the awaits that matter,
 * so turning the feature off mid-request aborts it. One lazily created HttpClient is shared by all
 * calls until Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using FCModHub.Models.Gameplay;
using FCModHub.Services.Online;

namespace FCModHub.Services.Gameplay;

public sealed class GameplayCatalogClient : IGameplayCatalogClient, IDisposable
{
    /// <summary>
    /// Deadline for one whole SendAsync call, covering both attempts, the retry pause and reading
    /// the body, not each attempt separately.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Guards _client and _disposed so Client and Dispose never race to create or release the
    /// shared client.
    /// </summary>
    private readonly object _clientSync = new();
    private readonly IGameplayBuilderFeatureGate _gate;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Produces the handler for the shared client; the internal constructor lets a different
    /// handler replace the default that refuses redirects and credentials.
    /// </summary>
    private readonly Func<HttpMessageHandler> _handlerFactory;
    private HttpClient? _client;
    private bool _disposed;

    public GameplayCatalogClient(IGameplayBuilderFeatureGate gate, ISettingsService settings)
        : this(gate, settings, CreateHandler)
    {
    }

    internal GameplayCatalogClient(IGameplayBuilderFeatureGate gate, ISettingsService settings,
                                   Func<HttpMessageHandler> handlerFactory)
    {
        _gate = gate;
        _settings = settings;
        _handlerFactory = handlerFactory;
    }

    /// <summary>
    /// Currently identical to GetIndexAsync.
    /// </summary>
    public async Task<GameplayContentResponse> GetPreferredIndexAsync(string? etag = null,
        CancellationToken cancellationToken = default) =>
        await GetIndexAsync(etag, cancellationToken).ConfigureAwait(false);

    public Task<GameplayContentResponse>
        GetIndexAsync(string? etag = null, CancellationToken cancellationToken = default) =>
        SendAsync("v2/gameplay/index", GameplayCatalogContract.MaxIndexBytes, etag, null, cancellationToken);

    public Task<GameplayContentResponse>
        GetReleaseAsync(string relativeUrl, string expectedSha256, string? etag = null,
                        CancellationToken cancellationToken = default)
    {
        // A release is accepted only at the route named by its own digest: a 64-character
        // lowercase hex digest d must arrive as exactly "/v2/gameplay/releases/" + d, and anything
        // else, including uppercase hex, is rejected before any request is sent.
        string expectedUrl = "/v2/gameplay/releases/" + expectedSha256;
        if (!IsSha256(expectedSha256) || !string.Equals(relativeUrl, expectedUrl, StringComparison.Ordinal))
            throw Error("invalid_release_url", "The gameplay release URL does not match its content digest.");
        // The leading slash is removed so the path resolves relative to the configured base
        // address instead of replacing its path. The digest is passed on so that the response ETag
        // must equal it.
        return SendAsync(relativeUrl.TrimStart('/'), GameplayCatalogContract.MaxReleaseBytes,
                         etag, expectedSha256, cancellationToken);
    }

    private async Task<GameplayContentResponse> SendAsync(string path, int maxBytes, string? etag,
                                                          string? expectedContentSha256,
                                                          CancellationToken cancellationToken)
    {
        EnsureEnabled();
        // Captured before any await. EnsureGeneration compares against it later, so a disable
        // followed by a re-enable between steps still fails the request even though the gate is on
        // again.
        long generation = _gate.Generation;
        var disabled = _gate.DisabledToken;
        // Resolved once. Each attempt and each response is checked against this value, so a
        // settings change cannot redirect a request that is in flight.
        var address = OnlineServiceAddress.Resolve(_settings);
        if (!address.IsSuccess) throw Error("endpoint_not_configured", "The gameplay metadata service address is invalid.");
        ValidatePath(address.Value, path);
        // With allowNull true, a missing cached ETag just means an unconditional request. A
        // present one must be a quoted lowercase SHA-256 and, for a release, equal the quoted
        // expected digest.
        ValidateEtag(etag, expectedContentSha256, true);
        using var timeout = new CancellationTokenSource(RequestTimeout);
        // One token cancels for any of three causes: the caller, the feature being turned off, or
        // the 10-second deadline. The catch filters below tell these apart.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disabled, timeout.Token);
        var token = linked.Token;
        try
        {
            // At most two attempts. The first is retried after a 150 ms pause on a transient
            // status or an HttpRequestException; the outcome of the second is final.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                token.ThrowIfCancellationRequested();
                EnsureGeneration(generation);
                var current = OnlineServiceAddress.Resolve(_settings);
                if (!current.IsSuccess || current.Value != address.Value)
                    throw Error("endpoint_changed", "The gameplay metadata service address changed during the request.");
                using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(address.Value, path));
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // If-None-Match is sent only when a cached ETag exists, and a 304 is then expected
                // to carry that same ETag.
                if (etag != null) request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Parse(etag));
                try
                {
                    // ResponseHeadersRead completes once the headers arrive, so the body can be
                    // read under the size cap in ReadBoundedAsync instead of being buffered whole.
                    using var response = await Client().SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                    // An endpoint change made while connecting or waiting for headers must not be trusted
                    // even when the await itself completes normally.
                    var afterHeaders = OnlineServiceAddress.Resolve(_settings);
                    if (!afterHeaders.IsSuccess || afterHeaders.Value != address.Value)
                        throw Error("endpoint_changed", "The gameplay metadata service address changed during the request.");
                    // Only 408, 502, 503 and 504 are retried, and only on the first attempt; on
                    // the second they fall through to StatusError.
                    if (attempt == 0 && IsTransient(response.StatusCode))
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(150), token).ConfigureAwait(false);
                        continue;
                    }
                    EnsureGeneration(generation);
                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        // A 304 without a conditional request is a protocol error. With one, the
                        // cached ETag is returned with an empty body and the not-modified flag
                        // set.
                        if (etag == null) throw Error("invalid_response", "The gameplay service returned an unexpected 304 response.");
                        ValidateResponseEtag(response.Headers.ETag, expectedContentSha256, etag);
                        return new GameplayContentResponse([], etag, true);
                    }
                    if (response.StatusCode != HttpStatusCode.OK) throw StatusError(response.StatusCode);
                    // The media type must be application/json, compared case-insensitively.
                    // Parameters such as a charset are ignored because only MediaType is read.
                    if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json",
                                       StringComparison.OrdinalIgnoreCase))
                        throw Error("invalid_response", "The gameplay service returned an unexpected content type.");
                    // The ETag is checked before the body is read, so a release whose tag
                    // disagrees with its digest fails without downloading content.
                    var responseEtag = ValidateResponseEtag(response.Headers.ETag, expectedContentSha256, null);
                    byte[] content = await ReadBoundedAsync(response, maxBytes, token).ConfigureAwait(false);
                    // Rechecked after the body read, so content fetched while the feature was
                    // being turned off is never returned.
                    EnsureGeneration(generation);
                    return new GameplayContentResponse(content, responseEtag, false);
                }
                catch (HttpRequestException) when (attempt == 0)
                {
                    // Only a network failure on the first attempt is retried. On the second
                    // attempt it reaches the outer catch and becomes network_error.
                    await Task.Delay(TimeSpan.FromMilliseconds(150), token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested &&
                                                 !cancellationToken.IsCancellationRequested &&
                                                 _gate.IsEnabled && generation == _gate.Generation)
        {
            // Reported as a timeout only when the deadline fired, the caller had not cancelled,
            // and the gate is still on with the same generation. For example, a disable during the
            // wait lets the plain OperationCanceledException propagate instead.
            throw Error("timeout", "The gameplay metadata request timed out.");
        }
        catch (OperationCanceledException) { throw; }
        catch (GameplayReleaseException) { throw; }
        catch (Exception error) when (error is HttpRequestException or IOException or ObjectDisposedException)
        {
            // Transport, stream and disposed-client failures become network_error, keeping the
            // cause as the inner exception; this includes a request made after Dispose. Release
            // errors that are already typed pass through unchanged.
            throw Error("network_error", "The gameplay metadata service could not be reached.", error);
        }
        throw Error("network_error", "The gameplay metadata service could not be reached.");
    }

    private void EnsureEnabled()
    {
        // A disabled gate is reported as cancellation tied to the gate's token, not as a release
        // error, so callers handle it like any other cancel.
        if (!_gate.IsEnabled) throw new OperationCanceledException("Gameplay Recipes is turned off.", _gate.DisabledToken);
    }

    private void EnsureGeneration(long generation)
    {
        if (!_gate.IsEnabled || generation != _gate.Generation)
            throw new OperationCanceledException("Gameplay Recipes was turned off.", _gate.DisabledToken);
    }

    private static void ValidatePath(Uri baseUri, string path)
    {
        // Rejects "..", query, fragment and backslash characters. It also resolves the path
        // against the base and confirms the result stays on the same origin as the configured
        // address.
        if (!path.StartsWith("v2/gameplay/", StringComparison.Ordinal) ||
            path.Contains("..", StringComparison.Ordinal) || path.Contains('?') || path.Contains('#') ||
            path.Contains('\\') || !Uri.TryCreate(baseUri, path, out var candidate) ||
            OnlineServiceAddress.Origin(candidate) != OnlineServiceAddress.Origin(baseUri))
            throw Error("invalid_release_url", "The gameplay metadata route is invalid.");
    }

    // Redirects, cookies and credentials are refused.
    private static HttpClientHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false,
        Credentials = null,
        DefaultProxyCredentials = null
    };

    private HttpClient Client()
    {
        lock (_clientSync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Created on first use and then reused; disposeHandler ties the handler's lifetime to
            // the client. After Dispose this throws ObjectDisposedException instead of creating a
            // new client.
            return _client ?? (_client = new HttpClient(_handlerFactory(), disposeHandler: true)
            {
                // Per-request cancellation combines shutdown, caller cancellation and a deadline. A shared
                // singleton must not carry a per-operation client-wide Timeout.
                Timeout = Timeout.InfiniteTimeSpan
            });
        }
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes,
                                                       CancellationToken cancellationToken)
    {
        // A declared Content-Length over the cap fails early. A missing or understated length is
        // still caught by counting bytes below.
        if (response.Content.Headers.ContentLength > maxBytes)
            throw Error("response_too_large", "The gameplay service response exceeded its safe size limit.");
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            // Reads never ask for more than one byte past the cap. With maxBytes 100 and 100 bytes
            // held, remaining is 1: receiving that byte makes the length 101 and raises the size
            // error, while end-of-stream returns exactly 100 bytes.
            int remaining = maxBytes + 1 - (int)output.Length;
            int read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)),
                                              cancellationToken).ConfigureAwait(false);
            if (read == 0) return output.ToArray();
            output.Write(buffer, 0, read);
            if (output.Length > maxBytes) throw Error("response_too_large", "The gameplay service response exceeded its safe size limit.");
        }
    }

    private static string ValidateResponseEtag(EntityTagHeaderValue? header, string? expectedContentSha256,
                                               string? expected)
    {
        // Every 200 and 304 must carry a strong ETag made of a quote, 64 lowercase hex characters
        // and a quote; weak tags are rejected.
        if (header == null || header.IsWeak || !IsStrongShaEtag(header.Tag))
            throw Error("invalid_response", "The gameplay service omitted a valid strong ETag.");
        if (expectedContentSha256 != null && !string.Equals(header.Tag, Quote(expectedContentSha256),
                                                            StringComparison.Ordinal))
            throw Error("digest_mismatch", "The gameplay release ETag does not match its indexed digest.");
        // expected is set only on the 304 path, where the server must echo the tag the client
        // sent.
        if (expected != null && !string.Equals(header.Tag, expected, StringComparison.Ordinal))
            throw Error("invalid_response", "The gameplay service changed an ETag on a 304 response.");
        return header.Tag;
    }

    private static void ValidateEtag(string? etag, string? contentSha256, bool allowNull)
    {
        if (etag == null && allowNull) return;
        // Reached only when an ETag is present or nulls are disallowed. Because && binds tighter
        // than ||, the digest comparison applies only when a content digest is given.
        if (etag == null || !IsStrongShaEtag(etag) || contentSha256 != null &&
            !string.Equals(etag, Quote(contentSha256), StringComparison.Ordinal))
            throw Error("invalid_cache", "The cached gameplay ETag is invalid.");
    }

    private static bool IsStrongShaEtag(string value) =>
        value.Length == 66 && value[0] == '"' && value[^1] == '"' && IsSha256(value[1..^1]);
    /// <summary>
    /// Only lowercase hex digits count, so an uppercase digest fails.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static string Quote(string value) => "\"" + value + "\"";
    private static bool IsTransient(HttpStatusCode status) => status is HttpStatusCode.RequestTimeout
        or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// A 3xx status is a redirect the handler refused to follow. A 503 lands here only on the
    /// second attempt, because the first one is retried.
    /// </summary>
    private static GameplayReleaseException StatusError(HttpStatusCode status) => (int)status switch
    {
        >= 300 and < 400 => Error("redirect_rejected", "The gameplay service attempted an unsupported redirect."),
        (int)HttpStatusCode.NotFound => Error("release_not_found", "The indexed gameplay release is unavailable."),
        (int)HttpStatusCode.TooManyRequests => Error("rate_limited", "Gameplay metadata is temporarily rate limited."),
        (int)HttpStatusCode.ServiceUnavailable => Error("gameplay_unavailable", "Gameplay metadata is temporarily unavailable."),
        _ => Error("network_error", "The gameplay metadata request could not be completed.")
    };
    private static GameplayReleaseException Error(string code, string message, Exception? inner = null) =>
        new(code, message, inner);

    public void Dispose()
    {
        HttpClient? client;
        lock (_clientSync)
        {
            // The flag is set under the lock so no new client can be created afterwards; the
            // existing client is disposed outside the lock.
            _disposed = true;
            client = _client;
        }
        client?.Dispose();
    }
}
