/*
 * Contract for turning a validation request into a result listing its issues.
 */
namespace FCModHub.Services.Gameplay;

public interface IGameplayRecipeValidator
{
    GameplayRecipeValidationResult Validate(GameplayRecipeValidationRequest request);
}
