/*
 * Reasons loading recipe bindings can fail: a stale fingerprint, unreadable bindings, or invalid
 * data.
 */
namespace FCModHub.Services.Gameplay;

public enum RecipeBindingLoadFailure
{
    StaleFingerprint,
    Unreadable,
    InvalidData,
}
