namespace VirtualGrid.Common;

/// <summary>
/// Snapshot of a page state for debugging and persistence.
/// </summary>
public record PageStateSnapshot(
    int PageIndex,
    int StartIndex,
    int Count,
    bool IsLoading,
    bool IsLoaded,
    IReadOnlyList<PageRowSnapshot> Rows);

/// <summary>
/// Records only per-row flags; row contents are not captured.
/// </summary>
public readonly record struct PageRowSnapshot(bool IsNull, bool IsPlaceholder);
