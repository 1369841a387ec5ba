using FCModHub.Models;
using FCModHub.Services;

namespace FCModHub.Tests;

/// <summary>Catalogue stand-in: every profile gets <see cref="Index"/>, empty unless set.</summary>
internal sealed class FakeCatalogueService : ICatalogueService
{
    public CatalogueIndex Index { get; init; } = CatalogueIndex.Empty;
    /// <summary>
    /// Reports the index size as the generated count without writing anything.
    /// </summary>
    public Task<int> GenerateCatalogueAsync(Profile profile, CancellationToken cancellationToken = default) => Task.FromResult(Index.Count);
    public Task<CatalogueIndex> GetIndexAsync(Profile profile, CancellationToken cancellationToken = default) => Task.FromResult(Index);
}

/// <summary>Storage stand-in: every profile is served from its SourcePath.</summary>
internal sealed class FakeModStorageService : IModStorageService
{
    public ModContentRoot ResolveContentRoot(Profile profile) => new(ModContentRootKind.Source, profile.SourcePath);
    /// <summary>
    /// Throws so that any test that reaches staged storage through this fake fails loudly.
    /// </summary>
    public string GetStagedRoot(Profile profile) => throw new NotSupportedException();
    public string ResolveModPath(Profile profile, CatalogueItem item) => ResolveModPath(ResolveContentRoot(profile), item);
    public string ResolveModPath(ModContentRoot contentRoot, CatalogueItem item) => Path.Combine(contentRoot.Path, item.RelativePath);
    /// <summary>
    /// Squad-file paths are likewise out of scope for tests using this fake.
    /// </summary>
    public string ResolveSquadFilePath(Profile profile, SquadFile squadFile) => throw new NotSupportedException();
}

/// <summary>A temp folder deleted on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A unique prefixed subfolder per instance, so concurrent tests do not collide.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("fcmodhub-t-").FullName;
    public string Combine(params string[] parts) => Path.Combine([Root, .. parts]);
    /// <summary>
    /// IOException is swallowed so a file still held open cannot fail the test during cleanup.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
