/*
 * Enumerates the kinds of row a gameplay preset listing can hold.
 */
namespace FCModHub.Services.Gameplay;

public enum GameplayPresetRowKind
{
    Separator,
    Incoming,
    SelectedCreator,
    External,
}
