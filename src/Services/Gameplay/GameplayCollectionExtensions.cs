/*
 * Adds a value to a collection only when Contains does not already find it, and reports whether it
 * was added.
 */
namespace FCModHub.Services.Gameplay;

internal static class GameplayCollectionExtensions
{
    public static bool AddUnique<T>(
        this ICollection<T> values,
        T value)
    {
        return !values.Contains(value) && Add(values, value);
    }

    private static bool Add<T>(ICollection<T> values, T value)
    {
        values.Add(value);

        return true;
    }
}
