/*
 * Presents a BufferStatusViewModel row as a single grid cell whose value is the row itself. Create
 * is the sole way in, since the constructor is private, and it gets the row's sentiment first.
 */
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class BufferStatusAutoCellViewModel
    : CellViewModel<BufferStatusViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private BufferStatusAutoCellViewModel(
        BufferStatusViewModel value,
        StandardColumnSettingsViewModel settings,
        Sentiment sentiment)
        : base(value, settings, sentiment)
    {
    }

    public static CellViewModelBase Create(
        object value,
        StandardColumnSettingsViewModel settings,
        ColumnHeaderViewModel columnHeader,
        IRowViewModel row)
    {
        // Sentiment is produced by the column header from this row every time Create runs.
        var sentiment = columnHeader.CalculateSentiment(row);
        // The direct cast throws InvalidCastException when the row is not a BufferStatusViewModel,
        // so this factory only fits such grids.
        return new BufferStatusAutoCellViewModel(
            (BufferStatusViewModel)row,
            settings,
            sentiment);
    }
}
