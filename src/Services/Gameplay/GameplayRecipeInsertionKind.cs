/*
 * Names where recipe rows are inserted: at the beginning, after a row, at the end, or as a
 * selected-creator swap.
 */
namespace FCModHub.Services.Gameplay;

public enum GameplayRecipeInsertionKind
{
    Beginning,
    AfterRow,
    End,
    SwapSelectedCreator,
}
