using FCModHub.Models;
using FCModHub.Models.Gameplay;

namespace FCModHub.Services.Gameplay;

/// <summary>
/// Resolves every recipe pin for one Profile to an executable local catalogue
/// path or a typed blocker. It never mutates presets or Profile state.
/// </summary>
public interface IGameplayRecipeResolver
{
    Task<GameplayRecipeResolution> ResolveAsync(
        GameplayRelease release,
        GameplayRecipe recipe,
        Profile profile,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks one saved binding against the profile again, because files can change after
    /// resolution.
    /// </summary>
    Task<GameplayRecipeBindingVerification> RevalidateBindingAsync(
        Profile profile,
        RecipeFileBinding expected,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Identity string compared when resolving pins; see ProfileIdentityMismatch.
    /// </summary>
    string GetProfileIdentity(Profile profile);
}
