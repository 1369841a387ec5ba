/*
 * Wraps a list of catalogue items and builds a case-insensitive name lookup once, in the
 * constructor. Later name lookups are dictionary hits, while Items keeps every entry in its
 * original order.
 */
using FCModHub.Models;

namespace FCModHub.Services;

/// <summary>
/// Immutable in-memory index over a parsed <see cref="CatalogueItem"/> list.
/// </summary>
public sealed class CatalogueIndex
{
    public static readonly CatalogueIndex Empty = new([]);

    private readonly Dictionary<string, CatalogueItem> _byName;

    public CatalogueIndex(IReadOnlyList<CatalogueItem> items)
    {
        Items = items;
        _byName = new Dictionary<string, CatalogueItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // Separators and blank names are never indexed; for duplicate names TryAdd keeps the
            // first item, so later duplicates are reachable only through Items.
            if (!item.Separator && !string.IsNullOrWhiteSpace(item.Name))
                _byName.TryAdd(item.Name, item);
        }
    }

    public IReadOnlyList<CatalogueItem> Items { get; }

    public int Count => Items.Count;

    public bool TryGetByName(string modName, out CatalogueItem item)
    {
        if (string.IsNullOrWhiteSpace(modName))
        {
            item = null!;
            return false;
        }
        return _byName.TryGetValue(modName, out item!);
    }
}
