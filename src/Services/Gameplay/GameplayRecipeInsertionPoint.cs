/*
 * Names where a gameplay recipe is inserted: a kind, plus a row index that only AfterRow sets. The
 * static members build the common placements.
 */
namespace FCModHub.Services.Gameplay;

public readonly record struct GameplayRecipeInsertionPoint(GameplayRecipeInsertionKind Kind, int? AfterRowIndex = null)
{
    public static GameplayRecipeInsertionPoint Beginning => new(GameplayRecipeInsertionKind.Beginning);

    public static GameplayRecipeInsertionPoint End => new(GameplayRecipeInsertionKind.End);

    public static GameplayRecipeInsertionPoint AfterRow(int rowIndex) =>
        new(GameplayRecipeInsertionKind.AfterRow, rowIndex);

    public static GameplayRecipeInsertionPoint SwapSelectedCreator =>
        new(GameplayRecipeInsertionKind.SwapSelectedCreator);
}
