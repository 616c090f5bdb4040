namespace VirtualGrid.Common;

/// <summary>
/// Represents metadata about a page in the virtual grid system.
/// </summary>
/// <param name="PageIndex">The zero-based index of the page.</param>
/// <param name="StartIndex">The zero-based index of the first item on this page.</param>
/// <param name="Count">The number of items on this page.</param>
/// <param name="IsLoading">Whether this page is currently being loaded.</param>
/// <param name="IsLoaded">Whether this page has been loaded with data.</param>
/// <param name="SnapshotVersion">The snapshot version this page belongs to.</param>
public record PageInfo(
    int PageIndex,
    int StartIndex,
    int Count,
    bool IsLoading,
    bool IsLoaded,
    int SnapshotVersion);
