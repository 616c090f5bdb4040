using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VirtualGrid.Common;

/// <summary>
/// Public seam for testing and borderline diagnostics.
/// </summary>
public interface IVirtualizingRowCollectionTestAccess<T, TKey> where T : class
{
    /// <summary>
    /// These read-only probes show page and row state, so tests can check loading without driving
    /// the UI.
    /// </summary>
    IReadOnlyList<RowPresentation<T, TKey>> GetSnapshot();
    int GetLoadedPageCount();
    int GetMaterializedRowCount();
    PageInfo GetPageInfo(int pageIndex);
    IReadOnlyList<PageInfo> GetAllPages();

    /// <summary>Wait for a specific page to complete hydration.</summary>
    Task<bool> WaitForPageHydrationAsync(
        int pageIndex,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);

    /// <summary>Wait for all pages to complete hydration.</summary>
    Task<bool> WaitForAllHydrationAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default);

    /// <summary>Force loading of a specific page (for testing).</summary>
    void TriggerPageLoad(int pageIndex);

    /// <summary>Get count of ApplyMove calls (diagnostic for batching behavior).</summary>
    int GetApplyMoveCallCount();

    /// <summary>Wait for pending batch operations to complete.</summary>
    bool WaitForBatchProcessing(TimeSpan timeout);

    /// <summary>Get detailed state for a specific page (diagnostic).</summary>
    PageStateSnapshot GetPageStateSnapshot(int pageIndex);
}

/// <summary>
/// Moves of one position test a swap with a neighbour, while moves of many positions test long
/// jumps within the sorted order.
/// </summary>
public enum SortTestScenario
{
    MoveUpOne,     // Move row up one position
    MoveDownOne,   // Move row down one position
    MoveUpMany,    // Move row up many positions
    MoveDownMany,  // Move row down many positions
}
