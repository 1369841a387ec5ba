using System.Collections;
using Avalonia.Data.Converters;

namespace FCModHub.UI;

/// <summary>
/// Converters for values that are either text or a collection.
/// </summary>
public static class StringCollectionConverters
{
    /// <summary>
    /// True for a non-empty string or a collection with at least one item; false for null, an
    /// empty string or an empty collection. Any other value counts as present.
    /// </summary>
    public static readonly IValueConverter IsNotNullOrEmpty =
        new FuncValueConverter<object?, bool>(value => value switch
        {
            null => false,
            string text => text.Length > 0,
            ICollection collection => collection.Count > 0,
            _ => true,
        });
}
