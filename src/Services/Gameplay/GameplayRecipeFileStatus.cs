/*
 * Names the result of checking one recipe file: Verified, or a specific mismatch in release
 * option, profile, content root, path, catalogue or file bytes.
 */
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

public enum GameplayRecipeFileStatus
{
    Verified,
    ReleaseOptionMissing,
    ProfileCreatorMismatch,
    ProfileIdentityMismatch,
    ContentRootUnavailable,
    InvalidRelativePath,
    CatalogueMissing,
    CatalogueEntryMissing,
    CatalogueStale,
    CatalogueAmbiguous,
    FileMissing,
    SizeMismatch,
    HashMismatch,
    FileChanged,
    ReadError,
}
