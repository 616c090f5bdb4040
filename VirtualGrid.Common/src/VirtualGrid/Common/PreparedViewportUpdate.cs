using System;
using System.Collections.Generic;
using DynamicData;

namespace VirtualGrid.Common;

/// <summary>
/// Exactly one of ResetSnapshot and Changes is set, matching RequiresReset; the private constructor
/// leaves the two factories as the only way in.
/// </summary>
public sealed class PreparedViewportUpdate<T, TKey>
    where T : class
{
    private PreparedViewportUpdate(
        List<RowPresentation<T, TKey>>? resetSnapshot,
        List<RowPresentation<T, TKey>>? incrementalSnapshot,
        ChangeSet<RowPresentation<T, TKey>>? changes,
        int logicalCount,
        bool requiresReset)
    {
        ResetSnapshot = resetSnapshot;
        IncrementalSnapshot = incrementalSnapshot;
        Changes = changes;
        LogicalCount = logicalCount;
        RequiresReset = requiresReset;
    }

    /// <summary>
    /// Rebuilt snapshot to apply on reset. Null when incremental change set is used.
    /// </summary>
    public List<RowPresentation<T, TKey>>? ResetSnapshot { get; }

    /// <summary>
    /// Precomputed ordered snapshot used to rebase viewport caches after incremental updates.
    /// </summary>
    public List<RowPresentation<T, TKey>>? IncrementalSnapshot { get; }

    /// <summary>
    /// Change set to edit/refresh source cache. Null when reset snapshot is used.
    /// </summary>
    public ChangeSet<RowPresentation<T, TKey>>? Changes { get; }

    /// <summary>
    /// Logical item count after applying this prepared update.
    /// </summary>
    public int LogicalCount { get; }

    /// <summary>
    /// Indicates full-reset mode.
    /// </summary>
    public bool RequiresReset { get; }

    /// <summary>
    /// The list is kept by reference and LogicalCount is read now, so later edits to it leave the
    /// count stale.
    /// </summary>
    public static PreparedViewportUpdate<T, TKey> Reset(List<RowPresentation<T, TKey>> snapshot)
    {
        return new PreparedViewportUpdate<T, TKey>(
            resetSnapshot: snapshot ?? throw new ArgumentNullException(nameof(snapshot)),
            incrementalSnapshot: null,
            changes: null,
            logicalCount: snapshot.Count,
            requiresReset: true);
    }

    /// <summary>
    /// logicalCount is stored as given, not derived from the change set; orderedSnapshot may be
    /// omitted and stays null.
    /// </summary>
    public static PreparedViewportUpdate<T, TKey> Incremental(
        ChangeSet<RowPresentation<T, TKey>> changes,
        int logicalCount,
        List<RowPresentation<T, TKey>>? orderedSnapshot = null)
    {
        return new PreparedViewportUpdate<T, TKey>(
            resetSnapshot: null,
            incrementalSnapshot: orderedSnapshot,
            changes: changes ?? throw new ArgumentNullException(nameof(changes)),
            logicalCount: logicalCount,
            requiresReset: false);
    }
}
