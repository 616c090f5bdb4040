using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VirtualGrid.Common;

/// <summary>
/// Receives formatted cell values as the grid iterates over logical rows and columns.
/// </summary>
public interface IVirtualGridExportWriter<T, TKey> where T : class
{
    Task WriteHeaderAsync(
        IReadOnlyList<DisplayColumn<T, TKey>> columns,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Values match columns by position, so each value belongs to the column at the same index.
    /// </summary>
    Task WriteRowAsync(
        RowPresentation<T, TKey> row,
        IReadOnlyList<DisplayColumn<T, TKey>> columns,
        IReadOnlyList<object> values,
        CancellationToken cancellationToken = default);
}
