/*
 * Presents a LogItemViewModelViewModel row as a single grid cell whose value is the row itself.
 * Create is the only way to build one, and it gets the row's sentiment from the column header
 * first.
 */
using MITEVEX.ViewModels.ViewModels.LogViewer;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class LogItemViewModelAutoCellViewModel
    : CellViewModel<LogItemViewModelViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private LogItemViewModelAutoCellViewModel(
        LogItemViewModelViewModel value,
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
        // Sentiment is computed per call from the column header evaluating this row.
        var sentiment = columnHeader.CalculateSentiment(row);
        // Casting throws InvalidCastException when the row is not a LogItemViewModelViewModel, so
        // use this factory only for grids of those rows.
        return new LogItemViewModelAutoCellViewModel(
            (LogItemViewModelViewModel)row,
            settings,
            sentiment);
    }
}
