using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FCModHub.Services.Updates;

namespace FCModHub.Tests;

public sealed class UpdateClientTests : IDisposable
{
    private const string FeedUrl = "https://localhost/updates/latest.json";
    private static readonly byte[] Setup = Encoding.UTF8.GetBytes("stand-in installer for FC Mod Hub 1.0.1");
    private readonly ECDsa _publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly TempFolder _temp = new();
    private readonly Feed _feed = new();
    private readonly HttpClient _http;

    public UpdateClientTests()
    {
        _http = new HttpClient(_feed);
        _feed.Manifest = Manifest("1.0.1");
    }

    public void Dispose() { _http.Dispose(); _publisher.Dispose(); _temp.Dispose(); }

    private string Cache => _temp.Combine("updates");

    private UpdateClient Client(string feed = FeedUrl) => new(_http, new Uri(feed), _publisher.ExportSubjectPublicKeyInfo(), Cache);

    /// <summary>A manifest for <see cref="Setup"/>, signed as the stand-in in stubs/update-feed signs it.</summary>
    private byte[] Manifest(string version, bool badSignature = false)
    {
        var file = $"FCModHub-{version}-Setup.exe";
        var sha = Convert.ToHexStringLower(SHA256.HashData(Setup));
        var signature = _publisher.SignData(Encoding.UTF8.GetBytes($"FC Mod Hub\n{version}\n{file}\n{Setup.Length}\n{sha}\n"),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (badSignature) signature[^1] ^= 1;
        return JsonSerializer.SerializeToUtf8Bytes(
            new UpdateRelease(version, file, Setup.Length, sha, Convert.ToBase64String(signature)), JsonSerializerOptions.Web);
    }

    /// <summary>Serves <see cref="Manifest"/> at the feed's address and <see cref="Installer"/> anywhere else.</summary>
    private sealed class Feed : HttpMessageHandler
    {
        public byte[] Manifest = [], Installer = Setup;
        public HttpStatusCode Status = HttpStatusCode.OK;
        public bool SendLength = true;
        public List<string> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests.Add(request.RequestUri!.AbsolutePath);
            var content = new ByteArrayContent(request.RequestUri.AbsolutePath == "/updates/latest.json" ? Manifest : Installer);
            if (!SendLength) content.Headers.ContentLength = null;
            return Task.FromResult(new HttpResponseMessage(Status) { Content = content });
        }
    }

    [Fact]
    public async Task ChecksDownloadsAndVerifiesANewerRelease_ThenReusesTheDownload()
    {
        var client = Client();
        var release = await client.CheckAsync(new Version(1, 0, 0), default);
        var installer = await client.DownloadAsync(release!, default);

        Assert.Equal(Path.Combine(Cache, "FCModHub-1.0.1-Setup.exe"), installer);
        Assert.Equal(Setup, File.ReadAllBytes(installer));
        Assert.Equal(installer, Assert.Single(Directory.GetFiles(Cache)));
        Assert.Equal(installer, await client.DownloadAsync(release!, default));
        Assert.Equal(["/updates/latest.json", "/updates/FCModHub-1.0.1-Setup.exe"], _feed.Requests);
    }

    [Theory]
    [InlineData("http://localhost/updates/latest.json")]
    [InlineData("https://user:secret@localhost/updates/latest.json")]
    public async Task CheckAsync_RefusesAFeedThatIsNotPlainHttps_BeforeAnyRequest(string feed)
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Client(feed).CheckAsync(new Version(1, 0, 0), default));
        Assert.Empty(_feed.Requests);
    }

    [Theory]
    [InlineData("1.0.1", "1.0.0", true)]
    [InlineData("1.0.10", "1.0.9", true)]
    [InlineData("1.0.1", "1.0.1", false)]
    [InlineData("1.0.1", "1.1.0", false)]
    public async Task CheckAsync_OffersOnlyAStrictlyNewerVersion(string published, string installed, bool offered)
    {
        _feed.Manifest = Manifest(published);
        var release = await Client().CheckAsync(Version.Parse(installed), default);
        Assert.Equal(offered ? published : null, release?.Version);
    }

    [Theory]
    [InlineData("bad signature", typeof(InvalidDataException))]
    [InlineData("over 16384 bytes", typeof(HttpRequestException))]
    [InlineData("redirect", typeof(HttpRequestException))]
    public async Task CheckAsync_RefusesTheManifest(string fault, Type expected)
    {
        _feed.Manifest = Manifest("1.0.1", badSignature: fault == "bad signature");
        if (fault == "over 16384 bytes") _feed.Manifest = [.. _feed.Manifest, .. Encoding.UTF8.GetBytes(new string(' ', 16384))];
        if (fault == "redirect") _feed.Status = HttpStatusCode.Found;
        await Assert.ThrowsAsync(expected, () => Client().CheckAsync(new Version(1, 0, 0), default));
    }

    [Theory]
    [InlineData(0, true)]   // same size, other bytes: the hash fails
    [InlineData(1, true)]   // Content-Length differs from the signed size
    [InlineData(1, false)]  // no Content-Length, the stream runs past the signed size
    public async Task DownloadAsync_RefusesAnInstallerUnlikeTheManifest_AndKeepsNothing(int extra, bool sendLength)
    {
        var release = await Client().CheckAsync(new Version(1, 0, 0), default);
        _feed.Installer = extra == 0 ? [(byte)(Setup[0] ^ 1), .. Setup[1..]] : Setup.Concat(Setup).Take(Setup.Length + extra).ToArray();
        _feed.SendLength = sendLength;

        await Assert.ThrowsAsync<InvalidDataException>(() => Client().DownloadAsync(release!, default));
        Assert.Empty(Directory.GetFiles(Cache));
    }

    [Fact]
    public async Task DownloadAsync_ReplacesACachedInstallerThatDoesNotMatch()
    {
        var release = await Client().CheckAsync(new Version(1, 0, 0), default);
        Directory.CreateDirectory(Cache);
        var cached = Path.Combine(Cache, release!.File);
        File.WriteAllBytes(cached, new byte[Setup.Length]);

        Assert.Equal(cached, await Client().DownloadAsync(release, default));
        Assert.Equal(Setup, File.ReadAllBytes(cached));
    }

    [Fact]
    public void RemoveInstalledDownloads_DeletesOnlyReleasesUpToTheInstalledOne()
    {
        Client().RemoveInstalledDownloads(new Version(1, 0, 0));
        Directory.CreateDirectory(Cache);
        string[] names = ["FCModHub-0.9.0-Setup.exe", "FCModHub-1.0.0-Setup.exe", "FCModHub-1.0.1-Setup.exe", "FCModHub-1.00.0-Setup.exe", "notes.txt"];
        foreach (var name in names) File.WriteAllText(Path.Combine(Cache, name), "x");

        Client().RemoveInstalledDownloads(new Version(1, 0, 0));

        Assert.Equal(names[2..], Directory.GetFiles(Cache).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }
}
