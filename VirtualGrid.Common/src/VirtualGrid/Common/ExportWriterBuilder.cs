/*
 * Adapts two optional delegate properties to the export writer interface. An unset delegate turns
 * that step into an already completed task, so a caller can supply header handling, row handling
 * or both.
 */
namespace VirtualGrid.Common;

public sealed class ExportWriterBuilder<T, TKey> : IVirtualGridExportWriter<T, TKey>
    where T : class
{
    public Func<
        IReadOnlyList<DisplayColumn<T, TKey>>,
        CancellationToken,
        Task>? WriteHeaderAsync { get; set; }

    public Func<
        RowPresentation<T, TKey>,
        IReadOnlyList<DisplayColumn<T, TKey>>,
        IReadOnlyList<object?>,
        CancellationToken,
        Task>? WriteRowAsync { get; set; }

    /// <summary>
    /// The interface is implemented explicitly because a class cannot have a property and a method
    /// with the same name.
    /// </summary>
    Task IVirtualGridExportWriter<T, TKey>.WriteHeaderAsync(
        IReadOnlyList<DisplayColumn<T, TKey>> columns,
        CancellationToken cancellationToken) =>
        this.WriteHeaderAsync?.Invoke(columns, cancellationToken) ?? Task.CompletedTask;

    Task IVirtualGridExportWriter<T, TKey>.WriteRowAsync(
        RowPresentation<T, TKey> row,
        IReadOnlyList<DisplayColumn<T, TKey>> columns,
        IReadOnlyList<object?> values,
        CancellationToken cancellationToken) =>
        this.WriteRowAsync?.Invoke(row, columns, values, cancellationToken) ?? Task.CompletedTask;
}
