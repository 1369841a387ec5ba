/*
 * Checks that update manifests are accepted only when every field is well formed and the signature
 * verifies against the publisher key. Each test signs the fields with a fresh P-256 key through
 * Manifest, serializes them as web-style JSON, and passes the bytes and the key's
 * SubjectPublicKeyInfo to ReadVerified. Every rejection is expected as InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FCModHub.Services.Updates;

namespace FCModHub.Tests;

public sealed class UpdateReleaseTests : IDisposable
{
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private readonly ECDsa _publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose() => _publisher.Dispose();

    /// <summary>
    /// The signed text is a fixed header line followed by version, file, size and hash, each ending
    /// in a newline; invariant formatting keeps the size as plain digits under any culture.
    /// </summary>
    private static byte[] Canonical(string version, string file, long size, string sha) =>
        Encoding.UTF8.GetBytes(FormattableString.Invariant($"FC Mod Hub\n{version}\n{file}\n{size}\n{sha}\n"));

    private byte[] Manifest(string version = "1.2.3", string? file = null, long size = 1234, string sha = Hash,
        DSASignatureFormat format = DSASignatureFormat.IeeeP1363FixedFieldConcatenation, ECDsa? signer = null)
    {
        // A null file gets the name that matches the version, so bad-field rows that pass null
        // fail only on the field under test.
        file ??= $"FCModHub-{version}-Setup.exe";
        // IEEE P1363 yields the fixed 64-byte r‖s form for P-256, and the other formats or signers
        // build manifests that must fail.
        var signature = (signer ?? _publisher).SignData(Canonical(version, file, size, sha), HashAlgorithmName.SHA256, format);
        return JsonSerializer.SerializeToUtf8Bytes(
            new UpdateRelease(version, file, size, sha, Convert.ToBase64String(signature)), JsonSerializerOptions.Web);
    }

    [Theory]
    [InlineData(1234)]
    [InlineData(1)]
    [InlineData(UpdateRelease.MaxInstallerSize)]
    public void ReadVerified_AcceptsAManifestSignedByThePublisher(long size)
    {
        var release = UpdateRelease.ReadVerified(Manifest(size: size), _publisher.ExportSubjectPublicKeyInfo());
        Assert.Equal(("1.2.3", "FCModHub-1.2.3-Setup.exe", size, Hash), (release.Version, release.File, release.Size, release.Sha256));
    }

    [Fact]
    public void ReadVerified_RejectsAnotherKeysOrADerSignature()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = _publisher.ExportSubjectPublicKeyInfo();
        Assert.Throws<InvalidDataException>(() => UpdateRelease.ReadVerified(Manifest(signer: other), key));
        // This uses the right key with a DER-encoded signature, so only the encoding differs.
        Assert.Throws<InvalidDataException>(() => UpdateRelease.ReadVerified(
            Manifest(format: DSASignatureFormat.Rfc3279DerSequence), key));
    }

    [Theory]
    [InlineData("1.2.3", "FCModHub-1.2.4-Setup.exe", 1234, Hash)]
    [InlineData("1.2.3", "fcmodhub-1.2.3-setup.exe", 1234, Hash)]
    [InlineData("1.2", "FCModHub-1.2-Setup.exe", 1234, Hash)]
    [InlineData("1.2.3", null, 0, Hash)]
    [InlineData("1.2.3", null, UpdateRelease.MaxInstallerSize + 1, Hash)]
    [InlineData("1.2.3", null, 1234, "0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef")]
    [InlineData("1.2.3", null, 1234, "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcde")]
    [InlineData("1.2.3", null, 1234, "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdeg")]
    public void ReadVerified_RejectsABadField_EvenWhenSigned(string version, string? file, long size, string sha) =>
        Assert.Throws<InvalidDataException>(() =>
            UpdateRelease.ReadVerified(Manifest(version, file, size, sha), _publisher.ExportSubjectPublicKeyInfo()));

    [Theory]
    [InlineData("1.2.3", true)]
    [InlineData("0.10.0", true)]
    [InlineData("1.2", false)]
    [InlineData("1.2.3.4", false)]
    [InlineData("1.02.3", false)]
    [InlineData("1.2.3-beta", false)]
    [InlineData("1.2.3+build", false)]
    [InlineData("v1.2.3", false)]
    [InlineData(" 1.2.3", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void TryParseVersion_AcceptsOnlyPlainXyz(string? text, bool expected)
    {
        Assert.Equal(expected, UpdateRelease.TryParseVersion(text, out var version));
        // Accepted text must come back unchanged from the parsed version's ToString.
        if (expected) Assert.Equal(text, version.ToString());
    }
}
