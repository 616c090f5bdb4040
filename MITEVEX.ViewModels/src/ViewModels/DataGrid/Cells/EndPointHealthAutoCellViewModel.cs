/*
 * Presents an EndPointHealthViewModel row as a single grid cell whose value is the row itself.
 * Construction goes through Create alone, which computes sentiment via the column header before
 * building the cell.
 */
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class EndPointHealthAutoCellViewModel
    : CellViewModel<EndPointHealthViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private EndPointHealthAutoCellViewModel(
        EndPointHealthViewModel value,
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
        // The column header evaluates this row for sentiment on each call, before the cell is
        // built.
        var sentiment = columnHeader.CalculateSentiment(row);
        // Rows of another type make this cast throw InvalidCastException, so register the factory
        // only for EndPointHealthViewModel rows.
        return new EndPointHealthAutoCellViewModel(
            (EndPointHealthViewModel)row,
            settings,
            sentiment);
    }
}
