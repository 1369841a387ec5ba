/*
 * Checks two gameplay pieces on their own: the index contract's deserializer, fed a hand-built
 * schema-2 index as UTF-8 bytes, and the recipe editor guard, built from a resolver over fake
 * catalogue and storage services plus a validator. The first test expects an index with an
 * out-of-range size_bytes to fail with the invalid_index code and a message naming that field. The
 * second expects the guard to return an invalid result with a message when the context carries no
 * release or recipe.
 */
using System.Text;
using FCModHub.Models;
using FCModHub.Models.Gameplay;
using FCModHub.Services.Gameplay;

namespace FCModHub.Tests;

/// <summary>
/// The gameplay builder's published index contract and its editor-save guard. The builder itself is
/// switched off by ReleasePolicy, so these parts are checked on their own.
/// </summary>
public sealed class GameplayContractTests
{
    [Fact]
    public void AnIndexedReleaseOverTwoGibibytes_IsRejectedByItsSizeRule_NotAsMalformed()
    {
        // Any 64-character lowercase hex string fits here; it is used both as content_sha256 and
        // in the release URL, so those two fields agree.
        const string digest = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        // size_bytes is 3000000000, which is above 2 GiB (2147483648) and above Int32.MaxValue, so
        // only the size rule is in play.
        string json = $$"""
            {"schema_version":2,"generated_at_utc":"2026-12-01T00:00:00Z","collections":[{
              "collection_id":"pace","display_name":"Pace","modder_id":"ana","modder_name":"Ana",
              "current":{"release_id":"ana/pace-1","schema_version":2,"game":"FC 27","game_build":"1.0",
                "mod_version":"1.0","content_sha256":"{{digest}}",
                "schema_sha256":"{{GameplayCatalogContract.SupportedReleaseSchemaSha256}}",
                "size_bytes":3000000000,"published_at_utc":"2026-12-01T00:00:00Z",
                "url":"/v2/gameplay/releases/{{digest}}" } } ] }
            """;

        var error = Assert.Throws<GameplayReleaseException>(() => GameplayCatalogContract.Deserialize(Encoding.UTF8.GetBytes(json)));

        // Code and message are compared as one tuple, so a mismatch in either one fails the test.
        Assert.Equal(("invalid_index", "collections[0].current.size_bytes is outside the supported range."), (error.Code, error.Message));
    }

    [Fact]
    public async Task EditorSave_WithoutALoadedReleaseOrRecipe_IsBlockedByTheGuardResult()
    {
        var guard = new GameplayRecipeEditorGuard(
            new GameplayRecipeResolver(new FakeCatalogueService(), new FakeModStorageService()),
            new GameplayRecipeValidator());
        // The leading nulls leave the release-related slots empty, so the guard has nothing loaded
        // to check the preset against.
        var context = new GameplayRecipeEditorContext(null, null, null, new Profile { Name = "Ana" }, new HashSet<string>());

        var result = await guard.ValidateAsync(new Preset { Name = "Career", Options = [new() { Name = "Kits" }] }, context);

        Assert.False(result.IsValid);
        Assert.Equal("No gameplay release or recipe is loaded for this preset.", result.ErrorMessage);
    }
}
