/*
 * Fetches a release manifest from an HTTPS feed and downloads the installer it names into a cache
 * folder, accepting the file only when its size and SHA-256 match the manifest. CheckAsync returns
 * the release only when it is newer than the installed version; DownloadAsync then reuses a
 * matching cached file or streams a fresh copy through a temporary file; RemoveInstalledDownloads
 * deletes cached installers that are not newer than the running one. The HttpClient, feed URI, key
 * and cache path come in through the primary constructor and are shared by all three methods.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FCModHub.Services.Updates;

internal sealed class UpdateClient(HttpClient http, Uri feed, byte[] publisherKey, string cache)
{
    /// <summary>
    /// Upper limit in bytes on the manifest body; LoadIntoBufferAsync fails when the response is
    /// larger.
    /// </summary>
    private const long MaximumReleaseSize = 16384;

    internal async Task<UpdateRelease?> CheckAsync(Version installed, CancellationToken token)
    {
        // Relative URIs, non-HTTPS schemes and URIs carrying user info are rejected before any
        // request is sent.
        if (!feed.IsAbsoluteUri || feed.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(feed.UserInfo))
        {
            throw new InvalidOperationException("The update feed requires HTTPS.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, feed);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await response.Content.LoadIntoBufferAsync(MaximumReleaseSize, token);
        // Only the manifest returned by ReadVerified, checked against publisherKey, is used;
        // Version.Parse below throws on a malformed version, and the scheduler logs it.
        var release = UpdateRelease.ReadVerified(
            await response.Content.ReadAsByteArrayAsync(token), publisherKey);
        // Example: installed 1.2.0 with manifest 1.3.0 gives the release; a manifest of 1.2.0 or
        // lower gives null.
        return Version.Parse(release.Version) > installed ? release : null;
    }

    internal async Task<string> DownloadAsync(UpdateRelease release, CancellationToken token)
    {
        Directory.CreateDirectory(cache);
        var destination = Path.Combine(cache, release.File);
        // An existing download is reused only if it is the exact same release file.
        if (File.Exists(destination))
        {
            using var existing = File.OpenRead(destination);
            // The size is compared first, so a file of the wrong length is never hashed.
            if (existing.Length == release.Size && await MatchesAsync(existing, release, token))
            {
                return destination;
            }
        }

        // The file name is resolved against the feed URI, so it takes the place of the feed's last
        // path segment.
        using var response = await http.GetAsync(
            new Uri(feed, release.File), HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // When the server sends a Content-Length, a mismatch fails before any bytes are written;
        // without one, the streaming checks below still apply.
        if (response.Content.Headers.ContentLength is { } length && length != release.Size)
        {
            throw new InvalidDataException("The installer size differs from the signed manifest.");
        }

        // Write elsewhere and hash before publishing. A partial file never overwrites a verified
        // installer and a corrupted transfer is removed rather than launched.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using (var output = new FileStream(
                       temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                       81920, FileOptions.SequentialScan | FileOptions.Asynchronous))
            using (var source = await response.Content.ReadAsStreamAsync(token))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    // Checked before each write. Example: with Size 1000, position 900 and a
                    // 200-byte read, this throws before writing anything.
                    if (output.Position + read > release.Size)
                    {
                        throw new InvalidDataException("The installer exceeds the signed size.");
                    }

                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                }

                // Opened ReadWrite so MatchesAsync can rewind and hash the bytes just written.
                if (output.Length != release.Size || !await MatchesAsync(output, release, token))
                {
                    throw new InvalidDataException("The installer failed integrity verification.");
                }
            }

            // Runs after the using block has closed the file, so the move is not blocked by an
            // open handle.
            File.Move(temporary, destination, overwrite: true);
            return destination;
        }
        finally
        {
            // After a successful move the temporary path no longer exists, and File.Delete does
            // nothing for a missing file.
            File.Delete(temporary);
        }
    }

    /// <summary>Removes cached installers equal to or older than the running release. They can be re-downloaded.</summary>
    internal void RemoveInstalledDownloads(Version installed)
    {
        if (!Directory.Exists(cache))
        {
            return;
        }

        foreach (var path in Directory.EnumerateFiles(cache, "FCModHub-*-Setup.exe"))
        {
            var name = Path.GetFileName(path);
            // The text between UpdateRelease.Prefix and Suffix is parsed as the version; names
            // that do not parse are left alone.
            if (UpdateRelease.TryParseVersion(
                    name[UpdateRelease.Prefix.Length..^UpdateRelease.Suffix.Length], out var version) &&
                version <= installed)
            {
                try
                {
                    File.Delete(path);
                }
                catch (IOException)
                {
                    // Locked files are ignored; a later pass can remove them.
                }
            }
        }
    }

    /// <summary>
    /// Rewinds first because both callers pass a stream they have just read or written. The hash is
    /// compared in fixed time against the manifest's hex digest, and an invalid hex string throws.
    /// </summary>
    private static async Task<bool> MatchesAsync(
        Stream stream, UpdateRelease release, CancellationToken token)
    {
        stream.Position = 0;
        return CryptographicOperations.FixedTimeEquals(
            await SHA256.HashDataAsync(stream, token), Convert.FromHexString(release.Sha256));
    }
}
