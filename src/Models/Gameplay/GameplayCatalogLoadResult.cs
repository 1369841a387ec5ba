namespace FCModHub.Models.Gameplay;

/// <summary>
/// Represents a loaded official gameplay catalogue and its origin.
/// </summary>
public sealed record GameplayCatalogLoadResult
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GameplayCatalogLoadResult"/> class.
    /// </summary>
    public GameplayCatalogLoadResult(
        GameplayCatalogIndex Catalog,
        GameplayDataSource Source,
        bool IsStale = false,
        string? WarningCode = null)
    {
        // Parameters share the property names, so the this qualifier is required. Without it, each
        // parameter would be assigned to itself and the properties would keep their defaults.
        this.Catalog = Catalog;
        this.Source = Source;
        this.IsStale = IsStale;
        this.WarningCode = WarningCode;
    }

    /// <summary>
    /// Gets the loaded catalogue.
    /// </summary>
    public GameplayCatalogIndex Catalog { get; init; }

    /// <summary>
    /// Gets the data source.
    /// </summary>
    public GameplayDataSource Source { get; init; }

    /// <summary>
    /// Gets a value indicating whether offline data is stale.
    /// </summary>
    public bool IsStale { get; init; }

    /// <summary>
    /// Gets a stable warning code when the fallback is not current.
    /// </summary>
    public string? WarningCode { get; init; }

    /// <summary>
    /// Gets the collection descriptors.
    /// </summary>
    public IReadOnlyList<GameplayCollection> Collections => Catalog.Collections;

    /// <summary>
    /// Deconstructs the catalogue result.
    /// </summary>
    public void Deconstruct(
        out GameplayCatalogIndex Catalog,
        out GameplayDataSource Source,
        out bool IsStale,
        out string? WarningCode)
    {
        // Outputs follow constructor parameter order, so positional deconstruction lines up with
        // construction. Reordering either one silently swaps values for callers that deconstruct
        // by position.
        Catalog = this.Catalog;
        Source = this.Source;
        IsStale = this.IsStale;
        WarningCode = this.WarningCode;
    }
}
