/*
 * Holds immutable descriptions of an online call and of its error result.
 */
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using FCModHub.Models.Online;

namespace FCModHub.Services.Online;

public sealed record OnlineRequest(
    Uri BaseUri,
    HttpMethod Method,
    string Path,
    byte[]? JsonBody = null,
    string? BearerToken = null,
    bool RetryTransient = false)
{
    /// <summary>
    /// Prints only the HTTP method, keeping path, body and token out of logs.
    /// </summary>
    public override string ToString() => "Online request (" + Method.Method + ")";
}

public sealed record OnlineError(OnlineErrorCode Code, string Message);
