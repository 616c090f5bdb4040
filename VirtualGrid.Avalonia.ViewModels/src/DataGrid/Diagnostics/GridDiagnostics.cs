/*
 * Keeps process-wide counts of realized rows and active row view models, updated atomically from
 * any thread, and raises StatsChanged after each change. Increments are never clamped, while
 * decrements go through Adjust, which resets a count that drops below zero to zero.
 */
using System.Threading;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Diagnostics;

public static class GridDiagnostics
{
    public static event System.Action? StatsChanged;

    private static int _realizedRowCount;
    private static int _activeRowViewModelCount;

    public static int RealizedRowCount => Volatile.Read(ref _realizedRowCount);
    public static int ActiveRowViewModelCount => Volatile.Read(ref _activeRowViewModelCount);

    public static void RowRealized()
    {
        Interlocked.Increment(ref _realizedRowCount);
        RaiseStatsChanged();
    }

    public static void RowUnrealized() => Adjust(ref _realizedRowCount, decrement: true);

    public static void RowViewModelActivated()
    {
        Interlocked.Increment(ref _activeRowViewModelCount);
        RaiseStatsChanged();
    }

    public static void RowViewModelDeactivated() => Adjust(ref _activeRowViewModelCount, decrement: true);

    private static void Adjust(ref int field, bool decrement)
    {
        var result = decrement
            ? Interlocked.Decrement(ref field)
            : Interlocked.Increment(ref field);

        // Example: calling RowUnrealized when the count is 0 gives -1, which is reset to 0.
        if (result < 0)
            Interlocked.Exchange(ref field, 0);

        RaiseStatsChanged();
    }

    /// <summary>
    /// Handlers run on the thread that changed the count.
    /// </summary>
    private static void RaiseStatsChanged() => StatsChanged?.Invoke();
}
