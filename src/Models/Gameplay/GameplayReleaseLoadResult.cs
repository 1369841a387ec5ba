namespace FCModHub.Models.Gameplay;

/// <summary>
/// Represents a loaded gameplay release and its origin.
/// </summary>
public sealed record GameplayReleaseLoadResult
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GameplayReleaseLoadResult"/> class.
    /// </summary>
    public GameplayReleaseLoadResult(
        GameplayCollection Descriptor,
        GameplayRelease Release,
        GameplayDataSource Source,
        bool IsStale = false,
        string? WarningCode = null)
    {
        // Parameters share the property names, so the this qualifier is required. Dropping it
        // assigns each parameter to itself. Callers that omit the last two arguments get false and
        // null.
        this.Descriptor = Descriptor;
        this.Release = Release;
        this.Source = Source;
        this.IsStale = IsStale;
        this.WarningCode = WarningCode;
    }

    /// <summary>
    /// Gets the collection descriptor.
    /// </summary>
    public GameplayCollection Descriptor { get; init; }

    /// <summary>
    /// Gets the loaded release.
    /// </summary>
    public GameplayRelease Release { get; init; }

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
    /// Deconstructs the release result.
    /// </summary>
    public void Deconstruct(
        out GameplayCollection Descriptor,
        out GameplayRelease Release,
        out GameplayDataSource Source,
        out bool IsStale,
        out string? WarningCode)
    {
        // Outputs mirror constructor parameter order, so positional deconstruction matches
        // construction. Keep both in step when adding or reordering members.
        Descriptor = this.Descriptor;
        Release = this.Release;
        Source = this.Source;
        IsStale = this.IsStale;
        WarningCode = this.WarningCode;
    }
}
