/*
 * Presents a SWOrderDTOViewModel row as a single grid cell whose value is the row itself. Cells
 * come only from Create, which gets the row's sentiment from the column header before calling the
 * private constructor.
 */
using MITEVEX.ViewModels.ViewModels.Orders;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class SWOrderDTOAutoCellViewModel
    : CellViewModel<SWOrderDTOViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private SWOrderDTOAutoCellViewModel(
        SWOrderDTOViewModel value,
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
        // A row of any other type makes this cast throw InvalidCastException, so use the factory
        // only for SWOrderDTOViewModel grids.
        return new SWOrderDTOAutoCellViewModel(
            (SWOrderDTOViewModel)row,
            settings,
            sentiment);
    }
}
