/*
 * Records the outcome of resolving a release's recipe entries, each with status, binding and
 * resolved path.
 */
namespace FCModHub.Services.Gameplay;

public sealed record GameplayRecipeEntryResolution(
    string OptionId,
    bool Required,
    string OriginalName,
    string DisplayName,
    GameplayRecipeFileStatus Status,
    RecipeFileBinding? Binding,
    string? ResolvedPath,
    string Detail)
{
    /// <summary>
    /// An entry counts as verified only when its status is Verified and it also has a binding.
    /// </summary>
    public bool IsVerified => Status == GameplayRecipeFileStatus.Verified && Binding != null;
}

public sealed record GameplayRecipeResolution(
    string ReleaseId,
    string RecipeId,
    string SourceModderName,
    string ProfileIdentity,
    IReadOnlyList<GameplayRecipeEntryResolution> Entries)
{
    /// <summary>
    /// Non-required entries are ignored, so a resolution with no required entries reports true.
    /// </summary>
    public bool RequiredFilesVerified => Entries.Where(entry => entry.Required).All(entry => entry.IsVerified);
}

public sealed record GameplayRecipeBindingVerification(
    GameplayRecipeFileStatus Status,
    RecipeFileBinding? Binding,
    string? ResolvedPath,
    string Detail)
{
    public bool IsVerified => Status == GameplayRecipeFileStatus.Verified && Binding != null;
}
