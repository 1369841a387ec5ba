/*
 * Contract that turns one draft request into a draft result through a single synchronous Build
 * call.
 */
namespace FCModHub.Services.Gameplay;

public interface IGameplayRecipeDraftService
{
    GameplayRecipeDraftResult Build(GameplayRecipeDraftRequest request);
}
