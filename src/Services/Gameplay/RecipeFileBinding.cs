/*
 * Records which file a recipe option resolved to, with its path, SHA-256, size and names.
 */
namespace FCModHub.Services.Gameplay;

public sealed record RecipeFileBinding(
    string ReleaseId,
    string RecipeId,
    string OptionId,
    string ProfileIdentity,
    string RelativePath,
    string Sha256,
    long SizeBytes,
    string OriginalName,
    string ModderName);
